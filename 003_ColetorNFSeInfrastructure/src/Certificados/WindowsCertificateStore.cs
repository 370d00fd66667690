/*
 * Reads and changes the current user's certificate stores. Lookup, listing and removal use the
 * Personal (My) store, keyed by a thumbprint that Normalizar reduces to 40 uppercase hex digits.
 * Installs go to My, and intermediate authorities go to the CertificateAuthority store. Each
 * method opens its own X509Store and closes it on return, and every certificate read from a store
 * is disposed except the one Find returns.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;

namespace ColetorNFSe.Infrastructure.Certificados;

/// <summary>
/// Lê e mantém os certificados do repositório "Pessoal" do usuário atual no Windows.
/// </summary>
public sealed class WindowsCertificateStore : ICertificateStoreReader
{
    private readonly ILocalLogger _logger;

    public WindowsCertificateStore(ILocalLogger logger)
    {
        _logger = logger;
    }

    public X509Certificate2? Find(string thumbprint)
    {
        // Input that does not yield exactly 40 hex digits returns null without opening the store.
        string normalizado = Normalizar(thumbprint);
        if (normalizado.Length == 0)
        {
            return null;
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        X509Certificate2? encontrado = null;
        foreach (X509Certificate2 cert in store.Certificates)
        {
            // The first match wins. Later duplicates and all other certificates are disposed, so
            // the caller owns the returned certificate.
            if (encontrado is null && string.Equals(cert.Thumbprint, normalizado, StringComparison.OrdinalIgnoreCase))
            {
                encontrado = cert;
            }
            else
            {
                // Só o certificado devolvido fica vivo; os demais são liberados aqui.
                cert.Dispose();
            }
        }

        return encontrado;
    }

    public IReadOnlyList<CertInfo> ListAll()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        var lista = new List<CertInfo>();
        foreach (X509Certificate2 cert in store.Certificates)
        {
            // The CertInfo is built before the certificate is disposed, so the list keeps no live
            // certificate.
            using (cert)
            {
                lista.Add(CertificadoMetadata.Descrever(cert));
            }
        }

        return lista;
    }

    public void Instalar(X509Certificate2 cert)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
    }

    public void InstalarIntermediaria(X509Certificate2 ca)
    {
        using var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(ca);
    }

    public void Remover(string thumbprint)
    {
        string normalizado = Normalizar(thumbprint);
        if (normalizado.Length == 0)
        {
            return;
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        // validOnly false also finds expired or untrusted certificates. Every matching copy is
        // removed, and no match changes nothing.
        var encontrados = store.Certificates.Find(X509FindType.FindByThumbprint, normalizado, validOnly: false);
        if (encontrados.Count > 0)
        {
            store.RemoveRange(encontrados);
        }
    }

    /// <summary>
    /// Thumbprint como o store o grava: só os dígitos hexadecimais, em maiúsculas (espaços e
    /// caracteres invisíveis de copiar/colar saem). Vazio quando não sobram os 40 de um SHA-1.
    /// </summary>
    internal static string Normalizar(string? thumbprint)
    {
        // Any non-hex character is dropped. For example, "0x" plus 40 hex digits keeps the extra
        // '0', giving 41 digits and so an empty result.
        var hex = string.Concat((thumbprint ?? string.Empty).Where(char.IsAsciiHexDigit)).ToUpperInvariant();
        return hex.Length == 40 ? hex : string.Empty;
    }
}
