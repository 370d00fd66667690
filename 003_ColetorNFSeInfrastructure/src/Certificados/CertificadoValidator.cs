/*
 * Checks a certificate being imported in a fixed order: private key, ICP-Brasil markers, client
 * authentication, validity window, identifiable holder CNPJ and an optional expected CNPJ. It
 * returns the first failure found, or Nenhuma together with the extracted CertInfo.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;

namespace ColetorNFSe.Infrastructure.Certificados;

public sealed class CertificadoValidator
{
    private readonly IClock _clock;

    public CertificadoValidator(IClock clock) => _clock = clock;

    public (CertImportFalha Falha, CertInfo? Info) Validar(X509Certificate2 cert, string? cnpjEsperado = null)
    {
        if (!cert.HasPrivateKey)
            return (CertImportFalha.SemChavePrivada, null);

        if (!IcpBrasil.PareceIcpBrasil(cert))
            return (CertImportFalha.NaoEhIcpBrasil, null);

        if (!IcpBrasil.TemClientAuthentication(cert))
            return (CertImportFalha.SemClientAuthentication, null);

        var info = CertificadoMetadata.Descrever(cert);

        var agora = _clock.UtcNow;
        // NotAfter is exclusive: at exactly NotAfter the certificate is already out of validity,
        // the same boundary CertificateHealthService uses.
        if (agora < info.NotBefore || agora >= info.NotAfter)
            return (CertImportFalha.ForaDaValidade, null);

        if (info.TitularCnpj is null)
            return (CertImportFalha.CnpjNaoIdentificado, null);

        if (cnpjEsperado is not null)
        {
            var digitos = ApenasDigitos(cnpjEsperado);
            // The expected CNPJ is reduced to ASCII digits, so "12.345.678/0001-00" is compared as
            // 14 digits, while input such as "123" gives 3 digits and skips the check instead of
            // rejecting.
            if (digitos.Length == 14 && !string.Equals(digitos, info.TitularCnpj, StringComparison.Ordinal))
                return (CertImportFalha.CnpjDivergente, null);
        }

        return (CertImportFalha.Nenhuma, info);
    }

    private static string ApenasDigitos(string texto)
    {
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var c in texto)
            if (char.IsAsciiDigit(c))
                sb.Append(c);
        return sb.ToString();
    }
}
