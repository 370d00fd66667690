/*
 * Classifies a CertInfo into a CertStatus at a UTC instant the caller supplies, so the check
 * itself never reads the clock.
 */
namespace ColetorNFSe.Core.Certificados
{
    using System;

    public interface ICertificateHealthService
    {
        CertStatus Evaluate(CertInfo cert, DateTimeOffset agoraUtc);
    }

    public enum CertStatus
    {
        Valido = 0,
        Expirando = 1,
        Vencido = 2,
        NaoEncontrado = 3,
        Revogado = 4,
    }
}
