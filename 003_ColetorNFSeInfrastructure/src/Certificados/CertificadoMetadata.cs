/*
 * Turns a loaded certificate into a CertInfo, taking the holder CNPJ from IcpBrasil and converting
 * both validity bounds to UTC offsets.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Certificados;

namespace ColetorNFSe.Infrastructure.Certificados;

internal static class CertificadoMetadata
{
    public static CertInfo Descrever(X509Certificate2 cert) => new(
        Thumbprint: cert.Thumbprint,
        Subject: cert.Subject,
        Emissor: cert.Issuer,
        TitularCnpj: IcpBrasil.ExtrairCnpj(cert),
        NotBefore: new DateTimeOffset(cert.NotBefore).ToUniversalTime(),
        NotAfter: new DateTimeOffset(cert.NotAfter).ToUniversalTime());
}
