/*
 * Registers the Infrastructure layer's concrete classes against the Core abstractions, after
 * binding ColetorOptions from configuration so that later factories can read it. Each registration
 * after the options uses TryAdd, so a registration the caller made earlier for the same service
 * type takes precedence. Every service added here is a singleton, and a few factories hand back
 * another singleton so that one instance serves two service types. Nothing is built during this
 * call: each factory runs when its service is first resolved.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;
using ColetorNFSe.Infrastructure.Adn;
using ColetorNFSe.Infrastructure.Atualizacao;
using ColetorNFSe.Infrastructure.Certificados;
using ColetorNFSe.Infrastructure.Coleta;
using ColetorNFSe.Infrastructure.Configuration;
using ColetorNFSe.Infrastructure.Logging;
using ColetorNFSe.Infrastructure.Observabilidade;
using ColetorNFSe.Infrastructure.Seguranca;
using ColetorNFSe.Infrastructure.Servidor;
using ColetorNFSe.Infrastructure.Storage;
using ColetorNFSe.Infrastructure.Storage.Repositorios;
using ColetorNFSe.Infrastructure.Time;
using ColetorNFSe.Infrastructure.Ui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.DependencyInjection;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registra os serviços concretos da camada Infrastructure. Usa <c>TryAdd*</c> em tudo para
    /// que o entrypoint (Tray) possa sobrescrever peças específicas antes de chamar este método.
    /// </summary>
    public static IServiceCollection AddColetorInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds the section named by ColetorOptions.SectionName. ValidateOnStart makes a host that
        // supports it validate the options at startup, so a bad configuration fails before the
        // first use rather than when a service first reads IOptions.Value.
        services
            .AddOptions<ColetorOptions>()
            .Bind(configuration.GetSection(ColetorOptions.SectionName))
            .ValidateOnStart();
        // TryAddEnumerable skips the validator only if the same implementation type is already
        // registered. Other IValidateOptions<ColetorOptions> validators still run alongside it.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IValidateOptions<ColetorOptions>, ValidacaoDasOpcoesDoColetor>());

        // Time and delay come from the container, so replacing these two registrations changes the
        // clock and the waits seen by every consumer.
        services.TryAddSingleton<IClock, SystemClock>();
        services.TryAddSingleton<IAsyncDelay, TaskAsyncDelay>();
        services.TryAddSingleton<IAppPaths, AppPaths>();
        services.TryAddSingleton<ISensitiveDataScrubber, SensitiveDataScrubber>();
        services.TryAddSingleton<ILocalLogger, RollingFileLogger>();
        services.TryAddSingleton<ITelemetriaRepository, SqliteTelemetriaRepository>();
        services.TryAddSingleton<ITelemetryService, ServicoDeTelemetria>();

        // The connection factory and the migration runner are registered here but are not run or
        // resolved during this call.
        services.TryAddSingleton<IDbConnectionFactory, SqliteConnectionFactory>();
        services.TryAddSingleton<IMigrationRunner, MigrationRunner>();

        services.TryAddSingleton<IClienteRepository, SqliteClienteRepository>();
        services.TryAddSingleton<ICertificadoRepository, SqliteCertificadoRepository>();
        services.TryAddSingleton<IColetaEstadoRepository, SqliteColetaEstadoRepository>();
        services.TryAddSingleton<INotaRepository, SqliteNotaRepository>();
        services.TryAddSingleton<IEventoRepository, SqliteEventoRepository>();
        services.TryAddSingleton<IEventoUiRepository, SqliteEventoUiRepository>();
        services.TryAddSingleton<IConfiguracaoRepository, SqliteConfiguracaoRepository>();

        services.TryAddSingleton<IUiGateway, UiGateway>();

        // O concreto Windows fica também registrado pelo tipo, para o Tray conseguir a enumeração
        // completa (que vai além do port de leitura de chamada da coleta).
        services.TryAddSingleton<WindowsCertificateStore>();
        // The factory resolves the WindowsCertificateStore singleton, so both registrations return
        // one shared instance.
        services.TryAddSingleton<ICertificateStoreReader>(
            sp => sp.GetRequiredService<WindowsCertificateStore>());
        services.TryAddSingleton<CertificadoValidator>();
        services.TryAddSingleton<ICertificateImportService, WindowsCertificateImportService>();
        services.TryAddSingleton<ICertificateHealthService, CertificateHealthService>();
        services.TryAddSingleton<ICertificadoDescobertaService, CertificadoDescobertaService>();
        services.TryAddSingleton<ICertificadoSaudeService, CertificadoSaudeService>();

        services.TryAddSingleton<IDfeDecoder, DfeDecoder>();
        services.TryAddSingleton<MtlsHandlerCache>();
        services.TryAddSingleton<IAdnClient, AdnHttpClient>();

        services.TryAddSingleton<IScheduler, ColetaScheduler>();
        services.TryAddSingleton<GravadorXmlSaida>();
        services.TryAddSingleton<INotaWriter, NotaWriter>();
        services.TryAddSingleton<IEventoWriter, EventoWriter>();
        services.TryAddSingleton<IColetaOrchestrator, ColetaOrchestrator>();
        services.TryAddSingleton<ISondadorDeNfse, SondadorDeNfseAdn>();

        services.TryAddSingleton<IProtetorDeSegredo, DpapiProtetorDeSegredo>();
        services.TryAddSingleton<ILicencaRepository, SqliteLicencaRepository>();

        // The factory reads IOptions<ColetorOptions>.Value.Servidor when ServidorHttpClient is
        // first resolved. The HttpClient from CriarCliente is then kept for the life of the
        // container.
        services.TryAddSingleton(sp => new ServidorHttpClient(
            ServidorHttpClient.CriarCliente(
                sp.GetRequiredService<IOptions<ColetorOptions>>().Value.Servidor),
            sp.GetRequiredService<ILocalLogger>()));
        // SessaoDoServidor is a singleton, so the ILicenseService registration below receives this
        // same instance.
        services.TryAddSingleton<SessaoDoServidor>();
        // A licença é servida pela mesma instância da sessão.
        services.TryAddSingleton<ILicenseService>(sp => sp.GetRequiredService<SessaoDoServidor>());
        services.TryAddSingleton<ILeaseClient, HttpLeaseClient>();
        services.TryAddSingleton<ICatalogoSyncClient, HttpCatalogoSyncClient>();

        services.TryAddSingleton<IVersaoDoApp, VersaoDoAssembly>();
        services.TryAddSingleton<IClienteDeManifesto, HttpClienteDeManifesto>();
        // The manifest verifier receives two public keys, the current one and a transition key, so
        // manifests signed with either can be accepted during a key change.
        services.TryAddSingleton<IVerificadorDeAssinaturaDoManifesto>(sp =>
            new VerificadorEcdsaDoManifesto(
                ChavePublicaDeAtualizacao.Pem,
                ChavePublicaDeAtualizacao.PemSucessora,
                sp.GetRequiredService<ILocalLogger>()));
        // Plain type registrations like this let the container resolve constructor dependencies
        // from the services registered above.
        services.TryAddSingleton<IVerificadorAuthenticode, VerificadorAuthenticodeWindows>();
        // The package downloader gets its own client from BaixadorHttpDePacote.CriarCliente, which
        // is separate from the server client built above.
        services.TryAddSingleton<IBaixadorDePacote>(sp => new BaixadorHttpDePacote(
            BaixadorHttpDePacote.CriarCliente(), sp.GetRequiredService<ILocalLogger>()));
        // AplicadorVelopack is registered like the other update pieces, and its dependencies are
        // resolved when it is first requested.
        services.TryAddSingleton<IAplicadorDeAtualizacao, AplicadorVelopack>();

        // O estado da atualização é serviço, não campo do pollador: a tela de status e o Tray
        // leem o mesmo valor.
        services.TryAddSingleton<EstadoDaAtualizacao>();
        // ActivatorUtilities passes ModoAuthenticode.Exige as an explicit constructor argument and
        // resolves the remaining parameters from the container. Replacing IUpdateService earlier
        // is the only way to choose another mode without editing this line.
        services.TryAddSingleton<IUpdateService>(sp =>
            ActivatorUtilities.CreateInstance<ServicoDeAtualizacao>(
                sp, ModoAuthenticode.Exige));

        // Returns the same collection so that calls can be chained.
        return services;
    }
}
