/*
 * Re-evaluates each registered certificate against the current contents of the certificate store
 * and saves the new status with the evaluation time. It raises a UI event when a certificate moves
 * into Expirando, Vencido or NaoEncontrado. The store is listed once, up front, into a thumbprint
 * map, so it is not read again for each registered certificate. A failure on one certificate is
 * logged and the loop continues, while cancellation is rethrown. The count of Expirando
 * certificates goes to telemetry at the end.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Infrastructure.Certificados;

public sealed class CertificadoSaudeService : ICertificadoSaudeService
{
    private readonly ICertificateStoreReader _store;
    private readonly ICertificateHealthService _saude;
    private readonly ICertificadoRepository _certificados;
    private readonly IEventoUiRepository _eventos;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;
    private readonly ITelemetryService _telemetria;

    public CertificadoSaudeService(
        ICertificateStoreReader store,
        ICertificateHealthService saude,
        ICertificadoRepository certificados,
        IEventoUiRepository eventos,
        IClock clock,
        ILocalLogger logger,
        ITelemetryService telemetria)
    {
        _store = store;
        _saude = saude;
        _certificados = certificados;
        _eventos = eventos;
        _clock = clock;
        _logger = logger;
        _telemetria = telemetria;
    }

    public async Task RevisarAsync(CancellationToken ct = default)
    {
        var cadastrados = await _certificados.ListarTodosAsync(ct).ConfigureAwait(false);
        if (cadastrados.Count == 0)
        {
            // Sem certs cadastrados, ainda assim reporta 0 no health.
            await _telemetria.RegistrarCertsExpirandoAsync(0, ct).ConfigureAwait(false);
            return;
        }

        var agora = _clock.UtcNow;
        var expirando = 0;
        var noStore = new Dictionary<string, CertInfo>(StringComparer.OrdinalIgnoreCase);
        // The map ignores letter case, and if two listed entries share a thumbprint, the later one
        // overwrites the earlier.
        foreach (var info in _store.ListAll())
            noStore[info.Thumbprint] = info;

        foreach (var cadastrado in cadastrados)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Cert sumiu do cofre → NaoEncontrado.
                noStore.TryGetValue(cadastrado.Thumbprint, out var aoVivo);
                // A null entry from a missing thumbprint is evaluated as NaoEncontrado.
                var status = _saude.Evaluate(aoVivo, agora);
                // Only Expirando counts toward the telemetry figure: three certificates evaluated
                // as Expirando, Vencido and Valido report 1.
                if (status == CertStatus.Expirando)
                    expirando++;

                // Status and timestamp are written on every pass, even when unchanged; if this
                // write throws, the change warning below is skipped for this certificate.
                await _certificados.AtualizarStatusAsync(cadastrado.Thumbprint, status, agora, ct).ConfigureAwait(false);

                // The comparison is with the status loaded before this pass, so a run that keeps
                // the same status raises no new warning.
                if (status != cadastrado.Status)
                {
                    await AvisarSePiorouAsync(cadastrado, status, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Aviso($"Falha ao revisar a saúde do certificado '{cadastrado.Thumbprint}'.", ex);
            }
        }

        // Not reached when cancellation is thrown mid-loop, because OperationCanceledException is
        // not caught above.
        await _telemetria.RegistrarCertsExpirandoAsync(expirando, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Registra um <c>CertificadoSaude</c> quando o status muda para perto de vencer, vencido ou
    /// sumido do store.
    /// </summary>
    private async Task AvisarSePiorouAsync(Certificado cadastrado, CertStatus status, CancellationToken ct)
    {
        // Valido and any other status map to an empty level, which the check below treats as no
        // event, so recovering to Valido raises nothing.
        var (msg, nivel) = status switch
        {
            CertStatus.Expirando => ("O certificado deste cliente está perto de vencer. Renove para a coleta não parar.", "Aviso"),
            CertStatus.Vencido => ("O certificado deste cliente venceu. A coleta está parada até a renovação.", "Erro"),
            CertStatus.NaoEncontrado => ("O certificado deste cliente não está mais instalado neste computador. A coleta está parada.", "Erro"),
            _ => (string.Empty, string.Empty),
        };

        if (nivel.Length == 0)
            return;

        try
        {
            await _eventos.RegistrarAsync("CertificadoSaude", cadastrado.TitularCnpj, msg, nivel, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Não derruba a varredura de saúde por causa do evento.
            _logger.Aviso("Não foi possível registrar o evento de saúde do certificado.", ex);
        }
    }
}
