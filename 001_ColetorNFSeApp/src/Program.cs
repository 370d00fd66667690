/*
 * Starts the collector in a fixed order, beginning with Velopack's installer hooks and then the
 * single-instance guard, so a second copy in the same session only signals the first and exits
 * with 0. The primary builds a generic host with the infrastructure services, the panel bridge and
 * console, and two hosted services: the collection worker and the panel. Before the host starts,
 * it creates the app folders, applies pending migrations, initializes the server session and syncs
 * autostart with the options. That way the hosted services find the database and the session
 * already in place.
 */
using ColetorNFSe.App.Bootstrap;
using ColetorNFSe.App.Ui;
using ColetorNFSe.App.Worker;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Infrastructure.DependencyInjection;
using ColetorNFSe.Infrastructure.Servidor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace ColetorNFSe.App;

// Subida: hooks do instalador, instância única, host, banco e sessão, autostart, worker e painel.
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Comes before anything else because the installer launches the exe to run its hooks; on
        // uninstall it calls BootstrapDoInstalador.AoDesinstalar.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => BootstrapDoInstalador.AoDesinstalar())
            .Run();

        using var instancia = SingleInstanceGuard.TryAcquire();
        if (!instancia.EhInstanciaPrimaria)
        {
            // Já há um coletor aberto nesta sessão: ele mostra o painel e esta cópia sai.
            instancia.SignalExistingInstance();
            return 0;
        }

        // The content root is the exe folder rather than the working directory, so the settings
        // files are found even when autostart launches the program from elsewhere.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // O log do coletor é o arquivo local (ILocalLogger); a saída padrão é do painel.
        builder.Logging.ClearProviders();
        builder.Services.AddColetorInfrastructure(builder.Configuration);
        builder.Services.AddSingleton<AutostartRegistrar>();
        builder.Services.AddSingleton<UiBridge>();
        builder.Services.AddSingleton<ConsoleDoPainel>();
        builder.Services.AddSingleton<IServicosDoSistema, ServicosDoConsole>();
        builder.Services.AddHostedService<ColetaWorker>();
        builder.Services.AddHostedService<PainelDoConsole>();

        using var host = builder.Build();
        var servicos = host.Services;
        var logger = servicos.GetRequiredService<ILocalLogger>();

        instancia.AtivacaoSolicitada += () => logger.Info("Outra execução pediu para mostrar o painel.");
        instancia.StartListening();

        servicos.GetRequiredService<IAppPaths>().EnsureCreated();
        await servicos.GetRequiredService<IMigrationRunner>().ApplyPendingAsync().ConfigureAwait(false);
        await servicos.GetRequiredService<SessaoDoServidor>().InicializarAsync(CancellationToken.None).ConfigureAwait(false);
        servicos.GetRequiredService<AutostartRegistrar>()
            .Sincronizar(servicos.GetRequiredService<IOptions<ColetorOptions>>().Value.Bootstrap.AutostartHabilitado);
        logger.Info("Coletor iniciado.");

        await host.StartAsync().ConfigureAwait(false);
        await host.WaitForShutdownAsync().ConfigureAwait(false);
        logger.Info("Coletor encerrado.");
        return 0;
    }
}
