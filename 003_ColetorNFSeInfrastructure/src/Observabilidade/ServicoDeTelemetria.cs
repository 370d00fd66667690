using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Infrastructure.Observabilidade;

/// <summary>
/// Junta o que é medido no dia, envia uma fatia pequena por carona no heartbeat e apaga o que
/// passou dos sete dias.
///
/// <para>O depósito nunca lança. Medição é acessória, e um erro de medição não pode derrubar
/// o trabalho medido; o que falha é registrado no log local.</para>
/// </summary>
public sealed class ServicoDeTelemetria : ITelemetryService
{
    /// <summary>O limite do que o servidor aceita, repetido do lado do coletor por economia.</summary>
    private const int MaximoDeChaves = 20;

    /// <summary>
    /// Janela de envio: nenhum dia anterior a hoje menos sete entra no balaio. Os dias mais antigos
    /// saem do banco, e um coletor que ficou meses longe não acumula um histórico todo.
    /// </summary>
    private const int DiasParaTras = 7;

    private readonly ITelemetriaRepository _repositorio;
    private readonly IClock _clock;
    private readonly ISensitiveDataScrubber _scrubber;
    private readonly ILocalLogger _logger;

    public ServicoDeTelemetria(
        ITelemetriaRepository repositorio,
        IClock clock,
        ISensitiveDataScrubber scrubber,
        ILocalLogger logger)
    {
        _repositorio = repositorio;
        _clock = clock;
        _scrubber = scrubber;
        _logger = logger;
    }

    public Task RegistrarNotasColetadasAsync(int quantidade, CancellationToken ct = default) =>
        TentarAsync(() => _repositorio.AcumularNotasAsync(Hoje, quantidade, ct), "notas coletadas");

    public Task RegistrarFalhaAsync(MotivoDeFalhaColeta motivo, CancellationToken ct = default) =>
        TentarAsync(() => _repositorio.AcumularFalhaAsync(Hoje, motivo, ct), "motivo de falha");

    /// <summary>
    /// Only the bucket index is stored, so the reported p50 is an approximation from the histogram,
    /// not an exact duration.
    /// </summary>
    public Task RegistrarLatenciaAdnAsync(TimeSpan duracao, CancellationToken ct = default) =>
        TentarAsync(
            () => _repositorio.AcumularLatenciaAsync(Hoje, HistogramaDeLatencia.BucketDe(duracao), ct),
            "latência do ADN");

    /// <summary>
    /// Certificates are set rather than accumulated: the last value recorded for the day wins.
    /// </summary>
    public Task RegistrarCertsExpirandoAsync(int quantidade, CancellationToken ct = default) =>
        TentarAsync(
            () => _repositorio.DefinirCertsExpirandoAsync(Hoje, quantidade, ct),
            "certificados expirando");

    public async Task<TelemetriaPendente?> ObterParaEnvioAsync(CancellationToken ct = default)
    {
        try
        {
            // Today is read once so purge, listing and the window all agree even if the clock
            // crosses midnight UTC during the call.
            var hoje = Hoje;
            // The window is inclusive of seven days back: with today 2024-05-10 the oldest kept
            // day is 2024-05-03, and purge removes anything before that.
            var maisAntigoAceito = hoje.AddDays(-DiasParaTras);

            // A poda é a parte do trabalho que acontece mesmo quando não há nada a enviar: sem
            // ela, um coletor no qual o cliente nunca entra juntaria dias para sempre.
            await _repositorio.PurgarAnterioresAsync(maisAntigoAceito, ct).ConfigureAwait(false);

            // The upper bound is tomorrow, so the listing takes today as well; this reads as an
            // exclusive end bound.
            var candidatos = await _repositorio.ListarAsync(maisAntigoAceito, hoje.AddDays(1), ct)
                .ConfigureAwait(false);

            // O primeiro que ainda não foi confirmado basta: um dia antigo que falhou o envio
            // volta a carona antes de entrar o de hoje, em vez de atrasar o histórico.
            var pendente = candidatos.FirstOrDefault(d => d.PrecisaEnviar);
            if (pendente is null)
                return null;

            var estado = new TelemetriaDoHeartbeat(
                Data: pendente.Data.ToString("yyyy-MM-dd"),
                NotasColetadas: pendente.NotasColetadas,
                ErrosPorStatus: FiltrarErros(pendente.ErrosPorChave),
                CertsExpirando: pendente.CertsExpirando,
                LatenciaP50Ms: HistogramaDeLatencia.P50Aproximado(pendente.LatenciaPorBucket));

            // Date and version travel with the payload so confirmation can match the exact row
            // state that was sent; a day changed after reading keeps a different version.
            return new TelemetriaPendente(pendente.Data, pendente.Versao, estado);
        }
        catch (Exception e)
        {
            // A leitura é a conta do heartbeat, não do dia: se ela falhar, a sessão anda sem
            // telemetria naquele batimento e volta a tentar no próximo.
            _logger.Aviso("Não foi possível montar a telemetria; o heartbeat vai sem ela.", e);
            return null;
        }
    }

    /// <summary>
    /// Confirmation goes through the same swallowing wrapper, so a failed confirm leaves the day
    /// pending and it is offered again on a later heartbeat.
    /// </summary>
    public Task ConfirmarEnvioAsync(TelemetriaPendente pendente, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pendente);
        return TentarAsync(
            () => _repositorio.ConfirmarEnvioAsync(pendente.Data, pendente.Versao, ct),
            "confirmação de envio");
    }

    /// <summary>
    /// A refused day is quarantined rather than retried, so one bad payload cannot block every
    /// later day from riding along.
    /// </summary>
    public Task DescartarPorRecusaAsync(TelemetriaPendente pendente, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pendente);

        // Registra como aviso, não como erro.
        _logger.Aviso(
            $"O servidor recusou a telemetria de {pendente.Data:yyyy-MM-dd}; " +
            "o dia entra em quarentena e o heartbeat segue sem ele.");

        return TentarAsync(
            () => _repositorio.QuarentenarAsync(pendente.Data, ct),
            "quarentena do dia");
    }

    /// <summary>
    /// Mantém só o que o servidor aceitaria, limitado a <see cref="MaximoDeChaves"/>. Prioriza as
    /// contagens maiores; empates saem pela chave em ordem ordinal.
    /// </summary>
    private IReadOnlyDictionary<string, int> FiltrarErros(IReadOnlyDictionary<string, int> erros) =>
        erros
            .Where(par => _scrubber.ChaveDeTelemetriaPermitida(par.Key) && par.Value >= 0)
            .OrderByDescending(par => par.Value)
            .ThenBy(par => par.Key, StringComparer.Ordinal)
            .Take(MaximoDeChaves)
            .ToDictionary(par => par.Key, par => par.Value, StringComparer.Ordinal);

    /// <summary>
    /// O depósito nunca lança: uma falha aqui não pode custar a coleta, e tratar isso cada vez
    /// espalharia o `try/catch` pelo orquestrador. O que era medido vira um aviso no log local.
    /// </summary>
    private async Task TentarAsync(Func<Task> acao, string oQue)
    {
        try
        {
            await acao().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Aviso($"Telemetria: falha ao registrar {oQue}. A operação principal segue.", e);
        }
    }

    /// <summary>
    /// Days are UTC dates, so a local evening can already count toward the next day.
    /// </summary>
    private DateOnly Hoje => DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime);
}
