using ColetorNFSe.App.Bootstrap;
using ColetorNFSe.App.Worker;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections, so the
/// spawned programs and the shared Run registry value are not used at the same time.
/// </summary>
[CollectionDefinition("Programa", DisableParallelization = true)]
public class ColecaoDoPrograma;

[Collection("Programa")]
public class ProgramaTests
{
    [Fact]
    public async Task Programa_sobe_responde_ao_painel_e_para_no_fim_da_entrada()
    {
        // A fresh temp folder gives a new, empty database, hence zero clients in the dashboard.
        var pasta = Directory.CreateTempSubdirectory("coletor-programa-").FullName;
        using var programa = new ProgramaEmExecucao(pasta);

        var dashboard = await programa.EnviarAsync("ObterDashboard");
        Assert.True(dashboard.GetProperty("ok").GetBoolean());
        Assert.Equal(0, dashboard.GetProperty("dados").GetProperty("clientes").GetArrayLength());

        var saida = Path.Combine(pasta, "minha-saida");
        // The reply's data carries its own ok flag, separate from the envelope's ok checked on the
        // dashboard.
        var definida = await programa.EnviarAsync("DefinirPastaSaida", new { caminho = saida });
        Assert.True(definida.GetProperty("dados").GetProperty("ok").GetBoolean());
        Assert.Equal(saida, (await programa.EnviarAsync("ObterPastaSaida")).GetProperty("dados").GetProperty("caminho").GetString());

        // The extra line answers the folder dialog and comes back as the path; the empty answer on
        // the next request comes back as a null path.
        var escolhida = await programa.EnviarLinhaAsync("""{"tipo":"EscolherPastaSaida","correlacao":"e"}""", "/tmp/escolhida");
        Assert.Equal("/tmp/escolhida", escolhida.GetProperty("dados").GetProperty("caminho").GetString());
        var cancelada = await programa.EnviarLinhaAsync("""{"tipo":"EscolherPastaSaida","correlacao":"c"}""", "");
        Assert.Equal(System.Text.Json.JsonValueKind.Null, cancelada.GetProperty("dados").GetProperty("caminho").ValueKind);

        // Non-JSON input still produces one reply line with an error message, and the same process
        // goes on to serve the next request.
        Assert.Equal("Mensagem malformada.", (await programa.EnviarLinhaAsync("não é json")).GetProperty("erro").GetString());
        Assert.EndsWith("precos.html", (await programa.EnviarAsync("AbrirPlanos")).GetProperty("dados").GetProperty("caminho").GetString());

        // Uma segunda execução avisa a primeira e sai.
        using (var segunda = new ProgramaEmExecucao(Directory.CreateTempSubdirectory("coletor-segunda-").FullName))
            Assert.Equal(0, await segunda.EncerrarAsync());
        Assert.Equal(0, await programa.EncerrarAsync());
        // Read only after the first program has exited; Single() also asserts that exactly one log
        // file was written.
        Assert.Contains("Outra execução pediu para mostrar o painel.", File.ReadAllText(Directory.GetFiles(Path.Combine(pasta, "logs")).Single()));
        // The database file in the test folder shows that the base directory override was honored.
        Assert.True(File.Exists(Path.Combine(pasta, "coletor.db")));
        Assert.Contains("Coletor encerrado.", File.ReadAllText(Directory.GetFiles(Path.Combine(pasta, "logs")).Single()));
    }

    [Fact]
    public async Task Worker_coleta_os_devidos_pula_o_pausado_e_segue_depois_de_uma_falha()
    {
        using var ambiente = new AmbienteDeTeste();
        // Migrations run before any repository is used so the tables exist.
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        var clientes = ambiente.Get<IClienteRepository>();
        var primeiro = await clientes.InserirOuAtualizarAsync("11111111000111", "A", "A");
        var segundo = await clientes.InserirOuAtualizarAsync("22222222000122", "B", "B");
        var pausado = await clientes.InserirOuAtualizarAsync("33333333000133", "C", "C");
        // Marks the third client paused with no next run; the worker must leave it out.
        await ambiente.Get<IColetaEstadoRepository>().AtualizarAgendamentoAsync(pausado, EstadoColeta.Pausado, null, null, 0, null, null);

        var orquestrador = new OrquestradorQueFalhaNoPrimeiro();
        var updates = new UpdateServiceQueOferece();
        var estado = new EstadoDaAtualizacao();
        var worker = new ColetaWorker(clientes, ambiente.Get<IColetaEstadoRepository>(), ambiente.Get<IScheduler>(), orquestrador,
            ambiente.Get<ILicenseService>(), ambiente.Get<ICatalogoSyncClient>(), ambiente.Get<ICertificadoSaudeService>(),
            updates, estado, ambiente.Get<IClock>(), ambiente.Get<IAsyncDelay>(), ambiente.Get<ILocalLogger>(),
            ambiente.Get<IOptions<ColetorOptions>>());

        // No session is stored, so the catalog step fails; the assertions below show that it was
        // logged and that the update step still ran afterwards.
        await worker.ExecutarPassosAsync(CancellationToken.None);

        // The order [primeiro, segundo], without pausado, shows both the skip and the continuation
        // after the exception.
        Assert.Equal([primeiro, segundo], orquestrador.Coletados);   // o primeiro falhou e o ciclo seguiu
        Assert.Same(updates.Oferta, estado.Disponivel);               // o catálogo falhou (sem sessão) e os passos seguintes rodaram
        Assert.Contains("Falha em sincronização do catálogo", File.ReadAllText(Directory.GetFiles(Path.Combine(ambiente.Pasta, "logs")).Single()));
    }

    [Fact]
    public void AutostartRegistrar_registra_e_remove()
    {
        // Declared first so it is disposed last, restoring the real Run value after the registrar
        // has changed it.
        using var autostart = new AutostartDoUsuario();
        using var ambiente = new AmbienteDeTeste();
        var registrar = new AutostartRegistrar(ambiente.Get<ILocalLogger>());
        // Round-trips through the real current-user registry, checked after each change by
        // EstaRegistrado.
        registrar.Sincronizar(true);
        Assert.True(registrar.EstaRegistrado());
        registrar.Sincronizar(false);
        Assert.False(registrar.EstaRegistrado());
    }

    private sealed class OrquestradorQueFalhaNoPrimeiro : IColetaOrchestrator
    {
        public List<int> Coletados { get; } = [];

        public Task ColetarAsync(int clienteId, CancellationToken ct)
        {
            Coletados.Add(clienteId);
            // Count is 1 only on the first call, so exactly one call fails, whichever client comes
            // first.
            return Coletados.Count == 1 ? throw new InvalidOperationException("falha do primeiro") : Task.CompletedTask;
        }
    }

    private sealed class UpdateServiceQueOferece : IUpdateService
    {
        /// <summary>
        /// One fixed instance, so Assert.Same can prove the worker published this very object.
        /// </summary>
        public ManifestoDeAtualizacao Oferta { get; } = new("9.9.9", "estavel", "https://x/p.nupkg", "00", "AA", false);

        public Task<ManifestoDeAtualizacao> VerificarAsync(CancellationToken ct = default) => Task.FromResult(Oferta);

        public Task<ResultadoDaAtualizacao> AplicarAsync(ManifestoDeAtualizacao manifesto, CancellationToken ct = default) =>
            throw new NotSupportedException();
    }
}
