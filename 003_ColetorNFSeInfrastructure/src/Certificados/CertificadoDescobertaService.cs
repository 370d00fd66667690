using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;

namespace ColetorNFSe.Infrastructure.Certificados;

/// <summary>
/// Lists ICP-Brasil client-authentication certificates found in the local store and announces the
/// unregistered ones once per process. Its state lives only in memory, so a new process announces
/// them again.
/// </summary>
public sealed class CertificadoDescobertaService : ICertificadoDescobertaService
{
    private readonly ICertificateStoreReader _store;
    private readonly ICertificateHealthService _saude;
    private readonly ICertificadoRepository _certificados;
    private readonly IEventoUiRepository _eventos;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;

    /// <summary>
    /// Holds the thumbprints already announced. The byte value is unused, and the dictionary is
    /// used as a concurrent set that ignores case.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _anunciados =
        new(StringComparer.OrdinalIgnoreCase);

    public CertificadoDescobertaService(
        ICertificateStoreReader store,
        ICertificateHealthService saude,
        ICertificadoRepository certificados,
        IEventoUiRepository eventos,
        IClock clock,
        ILocalLogger logger)
    {
        _store = store;
        _saude = saude;
        _certificados = certificados;
        _eventos = eventos;
        _clock = clock;
        _logger = logger;
    }

    public async Task<IReadOnlyList<CertificadoDetectado>> DescobrirAsync(CancellationToken ct = default)
    {
        // One instant is read for the whole pass, so every certificate is judged against the same
        // time.
        var agora = _clock.UtcNow;
        var detectados = new List<CertificadoDetectado>();

        foreach (var info in _store.ListAll())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The certificate is opened and disposed per thumbprint. Anything it throws lands
                // in the catch below and skips only this entry.
                var (icp, titular) = Inspecionar(info.Thumbprint);
                if (!icp)
                    continue; // ignora certs que não são ICP-Brasil com client auth — sem log, sem UI.

                var cadastrado = await _certificados.ObterPorThumbprintAsync(info.Thumbprint, ct).ConfigureAwait(false);
                detectados.Add(new CertificadoDetectado(
                    Thumbprint: info.Thumbprint,
                    Subject: info.Subject,
                    Titular: titular,
                    Emissor: info.Emissor,
                    TitularCnpj: info.TitularCnpj,
                    NotBefore: info.NotBefore,
                    NotAfter: info.NotAfter,
                    Status: _saude.Evaluate(info, agora).ToString(),
                    DiasParaExpirar: (int)Math.Floor((info.NotAfter - agora).TotalDays),
                    JaCadastrado: cadastrado is not null));

                // Certificates without a holder company number are still listed, but no event is
                // recorded for them, because the event is keyed by that number.
                if (cadastrado is null && info.TitularCnpj is not null)
                    await AnunciarUmaVezAsync(info.Thumbprint, info.TitularCnpj, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Um cert malformado não derruba a descoberta — segue pros próximos.
                _logger.Aviso($"Certificado '{info.Thumbprint}' ignorado na auto-descoberta.", ex);
            }
        }

        return detectados;
    }

    /// <summary>
    /// Records one event per unregistered thumbprint per process. The thumbprint is released on
    /// failure, so the next discovery retries the event.
    /// </summary>
    private async Task AnunciarUmaVezAsync(string thumbprint, string cnpj, CancellationToken ct)
    {
        // TryAdd garante no-spam: polls repetidos pro mesmo thumbprint num mesmo
        // processo não viram spam.
        if (!_anunciados.TryAdd(thumbprint, 0))
            return;

        try
        {
            await _eventos.RegistrarAsync(
                "CertificadoDetectado",
                cnpj,
                "Certificado ICP-Brasil encontrado neste computador e ainda não cadastrado.",
                "Info",
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Falha de persistência do evento não esconde o cert da UI. Libera o thumbprint
            // pra próxima tentativa registrar o anúncio.
            _anunciados.TryRemove(thumbprint, out _);
            _logger.Aviso("Não foi possível registrar o evento de certificado detectado.", ex);
        }
    }

    /// <summary>
    /// Carrega o cert do store e decide se é ICP-Brasil com client auth, já extraindo o nome
    /// do titular. Centraliza o "abre/descarta" do X509Certificate2 — tudo em memória, zero I/O
    /// de rede.
    /// </summary>
    private (bool Icp, string? Titular) Inspecionar(string thumbprint)
    {
        // Find may return null if the certificate left the store between ListAll and this call.
        // That case counts as not ICP.
        using var cert = _store.Find(thumbprint);
        if (cert is null || !cert.HasPrivateKey || !IcpBrasil.PareceIcpBrasil(cert) || !IcpBrasil.TemClientAuthentication(cert))
            return (false, null);

        return (true, IcpBrasil.NomeDoTitular(cert));
    }
}
