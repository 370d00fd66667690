/*
 * Tests certificate health review, heartbeat telemetry and the local log file against the real
 * composition. The health test replaces the store reader with a fixed list, so a certificate can
 * exist in the database but be absent from the store. The telemetry test records counts, a failure
 * and latencies, then reads back the block pending send. The log test writes at two levels and
 * inspects the file text.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.DependencyInjection;

namespace ColetorNFSe.Tests;

public class ObservabilidadeTests
{
    /// <summary>
    /// Find returns null, and ListAll returns the fixed list given at construction.
    /// </summary>
    private sealed class StoreFixo(params CertInfo[] certificados) : ICertificateStoreReader
    {
        public X509Certificate2 Find(string thumbprint) => null!;
        public IReadOnlyList<CertInfo> ListAll() => certificados;
    }

    [Fact]
    public async Task Revisao_de_certificados_avisa_o_que_piorou_e_conta_os_expirando()
    {
        var agora = DateTimeOffset.UtcNow;
        // All three certificates became valid a year ago. One expires in 10 days and one expired
        // yesterday. The third is valid for another year but is left out of the store, so it
        // exists only in the database.
        var expirando = new CertInfo("AA", "CN=E", "CN=AC", "11111111000111", agora.AddYears(-1), agora.AddDays(10));
        var vencido = new CertInfo("BB", "CN=V", "CN=AC", "22222222000122", agora.AddYears(-1), agora.AddDays(-1));
        var sumido = new CertInfo("CC", "CN=S", "CN=AC", "33333333000133", agora.AddYears(-1), agora.AddYears(1));
        using var ambiente = new AmbienteDeTeste(substitutos: s => s.AddSingleton<ICertificateStoreReader>(new StoreFixo(expirando, vencido)));
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        var id = await ambiente.Get<IClienteRepository>().InserirOuAtualizarAsync("11111111000111", "E", "E");
        foreach (var info in new[] { expirando, vencido, sumido })
            await ambiente.Get<ICertificadoRepository>().InserirOuAtualizarAsync(info, id);

        await ambiente.Get<ICertificadoSaudeService>().RevisarAsync();

        // Expected outcome: statuses Expirando, Vencido and NaoEncontrado, and health events of
        // one Aviso followed by two Erro. Today's telemetry counts one expiring certificate, so
        // the expired one is not included.
        var status = (await ambiente.Get<ICertificadoRepository>().ListarTodosAsync()).ToDictionary(c => c.Thumbprint, c => c.Status);
        Assert.Equal((CertStatus.Expirando, CertStatus.Vencido, CertStatus.NaoEncontrado), (status["AA"], status["BB"], status["CC"]));
        var eventos = await ambiente.Get<IEventoUiRepository>().ListarRecentesAsync(0, 10);
        Assert.Equal(["Aviso", "Erro", "Erro"], eventos.Where(e => e.Tipo == "CertificadoSaude").Select(e => e.Severidade));
        var hoje = DateOnly.FromDateTime(agora.UtcDateTime);
        Assert.Equal(1, Assert.Single(await ambiente.Get<ITelemetriaRepository>().ListarAsync(hoje, hoje)).CertsExpirando);
    }

    [Fact]
    public async Task Telemetria_do_heartbeat_leva_so_chaves_permitidas_e_a_mediana()
    {
        using var ambiente = new AmbienteDeTeste();
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        var telemetria = ambiente.Get<ITelemetryService>();
        // The middle latency is 90 ms, yet LatenciaP50Ms is asserted as 100; PersistenciaTests
        // shows latencies stored by bucket.
        await telemetria.RegistrarNotasColetadasAsync(3);
        await telemetria.RegistrarFalhaAsync(MotivoDeFalhaColeta.AdnTransiente);
        await telemetria.RegistrarLatenciaAdnAsync(TimeSpan.FromMilliseconds(30));
        await telemetria.RegistrarLatenciaAdnAsync(TimeSpan.FromMilliseconds(90));
        await telemetria.RegistrarLatenciaAdnAsync(TimeSpan.FromMilliseconds(95));

        var pendente = (await telemetria.ObterParaEnvioAsync())!;
        Assert.Equal((3, 100), (pendente.Bloco.NotasColetadas, pendente.Bloco.LatenciaP50Ms));
        // The AdnTransiente failure reason is reported under the key ADN_TRANSIENTE.
        Assert.Equal(1, pendente.Bloco.ErrosPorStatus!["ADN_TRANSIENTE"]);

        // Once the sent block is confirmed nothing is pending, so ObterParaEnvioAsync returns
        // null.
        await telemetria.ConfirmarEnvioAsync(pendente);
        Assert.Null(await telemetria.ObterParaEnvioAsync());
    }

    [Fact]
    public void Log_local_grava_so_o_texto_limpo_a_partir_do_nivel_minimo()
    {
        using var ambiente = new AmbienteDeTeste();
        var logger = ambiente.Get<ILocalLogger>();
        // Debug is below the minimum level and is not written. The warning's senha= value is
        // replaced by [REDACTED], and the exception's token value must not appear either.
        logger.Debug("linha de depuração");
        logger.Aviso("login falhou: senha=segredo123", new InvalidOperationException("token=abc.def"));

        // Exactly one coletor-*.log file is expected in the logs folder under the base folder.
        var texto = File.ReadAllText(Directory.GetFiles(Path.Combine(ambiente.Pasta, "logs"), "coletor-*.log").Single());
        Assert.DoesNotContain("depuração", texto);
        Assert.Contains("[AVISO] login falhou: senha=[REDACTED]", texto);
        Assert.DoesNotContain("segredo123", texto);
        Assert.DoesNotContain("abc.def", texto);
    }
}
