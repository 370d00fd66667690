/*
 * Drives the real ColetaOrchestrator for one client with three services replaced. The ADN returns
 * queued responses in order, the lease is granted for an hour on every call, and the store lists
 * one certificate for the test CNPJ. Each test enqueues responses, runs a collection pass, and
 * checks the persisted ColetaEstado, the notes or the UI events. Together they cover substitution
 * events, rejections, transient failures, batches without a higher NSU, and an unusable output
 * folder.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.DependencyInjection;

namespace ColetorNFSe.Tests;

/// <summary>Os ramos da coleta, pelo ColetaOrchestrator real com ADN, lease e store substituídos.</summary>
public class OrquestradorDeColetaTests
{
    private const string Cnpj = "11222333000181";
    private const string Thumbprint = "0123456789ABCDEF0123456789ABCDEF01234567";
    private const string ChaveDaNota = "35503081211222333000181000000000000126010000000011";

    private sealed class AdnRoteirizado : IAdnClient
    {
        /// <summary>
        /// Each ADN call dequeues the next function and invokes it, so a queued lambda can throw to
        /// simulate a failed request. A call made with the queue empty throws
        /// InvalidOperationException.
        /// </summary>
        public Queue<Func<RespostaDFe>> Respostas { get; } = new();
        public Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string cnpjConsulta, CancellationToken ct) => Task.FromResult(Respostas.Dequeue()());
        /// <summary>
        /// The lote overload ignores the flag and draws from the same queue.
        /// </summary>
        public Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string cnpjConsulta, bool lote, CancellationToken ct) => ObterDFeAsync(thumbprint, nsu, cnpjConsulta, ct);
        /// <summary>
        /// ObterEventosAsync throws NotSupportedException when called.
        /// </summary>
        public Task<RespostaDFe> ObterEventosAsync(string thumbprint, string chaveAcesso, CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class LeaseConcedido : ILeaseClient
    {
        public Task<RespostaLease> RenovarOuAdquirirAsync(string cnpj, string deviceId, CancellationToken ct) =>
            Task.FromResult(new RespostaLease(ResultadoLease.Concedido, DateTimeOffset.UtcNow.AddHours(1), null));
        public Task LiberarAsync(string cnpj, string deviceId, CancellationToken ct) => Task.CompletedTask;
    }

    private sealed class StoreComOCertificado(CertInfo info) : ICertificateStoreReader
    {
        public X509Certificate2 Find(string thumbprint) => null!;
        public IReadOnlyList<CertInfo> ListAll() => [info];
    }

    private sealed record Cenario(AmbienteDeTeste Ambiente, AdnRoteirizado Adn, int ClienteId) : IDisposable
    {
        /// <summary>
        /// Runs one orchestrator pass, then reads back the stored state for the client and asserts
        /// that it exists.
        /// </summary>
        public async Task<ColetaEstado> ColetarAsync()
        {
            await Ambiente.Get<IColetaOrchestrator>().ColetarAsync(ClienteId, CancellationToken.None);
            return (await Ambiente.Get<IColetaEstadoRepository>().ObterAsync(ClienteId))!;
        }

        public void Dispose() => Ambiente.Dispose();
    }

    private static async Task<Cenario> CenarioAsync()
    {
        var agora = DateTimeOffset.UtcNow;
        var info = new CertInfo(Thumbprint, "CN=A", "CN=AC", Cnpj, agora.AddDays(-1), agora.AddYears(1));
        var adn = new AdnRoteirizado();
        // A zero page interval keeps multi-page passes from waiting between requests.
        var ambiente = new AmbienteDeTeste(
            new Dictionary<string, string?> { ["Coletor:Engine:IntervaloEntrePaginasMs"] = "0" },
            servicos => servicos.AddSingleton<IAdnClient>(adn).AddSingleton<ILeaseClient, LeaseConcedido>()
                .AddSingleton<ICertificateStoreReader>(new StoreComOCertificado(info)));
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        await Sessao.GuardarAsync(ambiente);
        // The client is inserted and linked to the same CertInfo the store reports.
        var id = await ambiente.Get<IClienteRepository>().InserirOuAtualizarAsync(Cnpj, "A", "A");
        await ambiente.Get<ICertificadoRepository>().InserirOuAtualizarAsync(info, id);
        return new Cenario(ambiente, adn, id);
    }

    /// <summary>
    /// Builds a response with the given status, the batch (empty when null) and error messages; the
    /// remaining fields are empty or null.
    /// </summary>
    private static RespostaDFe Resposta(StatusProcessamentoDFe status, IReadOnlyList<DistribuicaoNSU>? lote = null, params MensagemProcessamento[] erros) =>
        new(status, lote ?? [], [], erros, null, null, null);

    /// <summary>
    /// Every stub note uses the same XML file, gzip-compressed and base64-encoded under key "x", so
    /// only the NSU differs between calls.
    /// </summary>
    private static DistribuicaoNSU NotaDoStub(long nsu)
    {
        var xml = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "documentos", "001-nfse-a-para-b.xml"));
        return new DistribuicaoNSU(nsu, "x", TipoDocumentoDFe.Nfse, null, Compactacao.GzipBase64(xml), null);
    }

    [Fact]
    public async Task Evento_de_substituicao_deixa_a_nota_substituida()
    {
        using var cenario = await CenarioAsync();
        var xml = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "documentos", "003-evento-cancela-001.xml"));
        // The event carries the note's access key and the cancellation-by-substitution type. The
        // first batch holds the note at NSU 1 and the event at NSU 2, and the second response
        // reports that nothing was found.
        var evento = new DistribuicaoNSU(2, ChaveDaNota, TipoDocumentoDFe.Evento, TipoEventoDFe.CancelamentoPorSubstituicao, Compactacao.GzipBase64(xml), null);
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.DocumentosLocalizados, [NotaDoStub(1), evento]));
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.NenhumDocumentoLocalizado));
        await cenario.ColetarAsync();

        // The single stored note ends as Substituida, so the event applies to the note within the
        // same pass.
        var nota = Assert.Single(await cenario.Ambiente.Get<INotaRepository>().ListarPorClienteAsync(cenario.ClienteId));
        Assert.Equal(SituacaoNota.Substituida, nota.Situacao);
    }

    [Fact]
    public async Task Rejeicao_do_adn_bloqueia_ou_vai_a_erro_de_certificado()
    {
        using var cenario = await CenarioAsync();
        // Three passes run on the same client. A rejection mentioning a revoked certificate gives
        // ErroCert, and one about a query not being allowed gives Bloqueado with status Rejeicao.
        // An AdnCertificadoException thrown by the request gives ErroCert again.
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.Rejeicao, null, new MensagemProcessamento("E1", "Certificado revogado", null, null)));
        Assert.Equal(EstadoColeta.ErroCert, (await cenario.ColetarAsync()).Estado);

        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.Rejeicao, null, new MensagemProcessamento("E2", "Consulta não permitida", null, null)));
        var bloqueado = await cenario.ColetarAsync();
        Assert.Equal((EstadoColeta.Bloqueado, "Rejeicao"), (bloqueado.Estado, bloqueado.UltimoStatusProcessamento));

        cenario.Adn.Respostas.Enqueue(() => throw new AdnCertificadoException("handshake"));
        Assert.Equal(EstadoColeta.ErroCert, (await cenario.ColetarAsync()).Estado);
    }

    [Fact]
    public async Task Falha_transitoria_e_lote_sem_nsu_maior_adiam_sem_mover_o_nsu()
    {
        using var cenario = await CenarioAsync();
        // A transient exception keeps UltNsu at 0, counts one error and records "Falha
        // transitória". It also schedules the next query more than 20 seconds ahead.
        cenario.Adn.Respostas.Enqueue(() => throw new AdnTransienteException("timeout"));
        var transitoria = await cenario.ColetarAsync();
        Assert.Equal((EstadoColeta.Drenando, 0L, 1, "Falha transitória"), (transitoria.Estado, transitoria.UltNsu, transitoria.TentativasErro, transitoria.UltimoStatusProcessamento));
        Assert.True(transitoria.ProximaConsultaEm > DateTimeOffset.UtcNow.AddSeconds(20));

        // A batch whose only item has NSU 0, not above the current 0, is recorded as "Lote
        // anômalo". The NSU stays at 0 and the error count reaches 2.
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.DocumentosLocalizados, [NotaDoStub(0)]));
        var anomalo = await cenario.ColetarAsync();
        Assert.Equal((0L, 2, "Lote anômalo"), (anomalo.UltNsu, anomalo.TentativasErro, anomalo.UltimoStatusProcessamento));

        // A batch at NSU 4 followed by an empty answer moves UltNsu to 4 and the state to EmDia,
        // and resets the error count to 0.
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.DocumentosLocalizados, [NotaDoStub(4)]));
        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.NenhumDocumentoLocalizado));
        var emDia = await cenario.ColetarAsync();
        Assert.Equal((EstadoColeta.EmDia, 4L, 0), (emDia.Estado, emDia.UltNsu, emDia.TentativasErro));
    }

    [Fact]
    public async Task Pasta_de_saida_indisponivel_deixa_o_nsu_no_lugar()
    {
        using var cenario = await CenarioAsync();
        // The output folder is set beneath a regular file, so no directory can be created under
        // it.
        var arquivo = Path.Combine(cenario.Ambiente.Pasta, "um-arquivo");
        File.WriteAllText(arquivo, "não é pasta");
        await cenario.Ambiente.Get<IConfiguracaoRepository>().DefinirAsync(ChavesConfiguracao.PastaSaida, Path.Combine(arquivo, "saida"));

        cenario.Adn.Respostas.Enqueue(() => Resposta(StatusProcessamentoDFe.DocumentosLocalizados, [NotaDoStub(5)]));
        var estado = await cenario.ColetarAsync();

        // NSU 5 is not adopted and no note is stored, and a PastaSaidaInacessivel event is raised,
        // so the NSU does not move past notes that could not be written.
        Assert.Equal((0L, "Saída indisponível"), (estado.UltNsu, estado.UltimoStatusProcessamento));
        Assert.Empty(await cenario.Ambiente.Get<INotaRepository>().ListarPorClienteAsync(cenario.ClienteId));
        Assert.Contains(await cenario.Ambiente.Get<IEventoUiRepository>().ListarRecentesAsync(0, 10), e => e.Tipo == "PastaSaidaInacessivel");
    }
}
