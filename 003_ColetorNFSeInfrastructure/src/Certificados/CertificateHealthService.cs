/*
 * Classifies a certificate as NaoEncontrado, Vencido, Expirando or Valido at a given UTC instant,
 * using the configured alert window in days.
 */
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Certificados;

public sealed class CertificateHealthService : ICertificateHealthService
{
    private readonly int _diasAlerta;

    /// <summary>
    /// A negative window is clamped to 0, which makes Expirando unreachable, because any instant at
    /// or after NotAfter is already Vencido.
    /// </summary>
    public CertificateHealthService(IOptions<ColetorOptions> options)
        => _diasAlerta = Math.Max(0, options.Value.Certificados.DiasAlertaExpiracao);

    public CertStatus Evaluate(CertInfo? cert, DateTimeOffset agoraUtc)
    {
        if (cert is null)
            return CertStatus.NaoEncontrado;

        if (agoraUtc < cert.NotBefore || agoraUtc >= cert.NotAfter)
            return CertStatus.Vencido;

        // With 30 days and NotAfter on day 100, day 70 and later are Expirando and earlier days are
        // Valid.
        var limite = cert.NotAfter.AddDays(-_diasAlerta);
        return agoraUtc >= limite ? CertStatus.Expirando : CertStatus.Valido;
    }
}
