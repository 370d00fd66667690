/*
 * Imports a PFX into the Windows certificate store. The PKCS#12 bytes are loaded into the
 * persisted user key set, and the first certificate with a private key is taken as the holder and
 * validated. Only after validation succeeds are the other certificates installed as intermediates,
 * with the holder installed last. Rejections come back as a CertImportResult that carries the
 * failure reason.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;

namespace ColetorNFSe.Infrastructure.Certificados;

public sealed class WindowsCertificateImportService : ICertificateImportService
{
    // Chave persistida no key set do usuário, para continuar disponível ao certificado
    // instalado no store.
    private const X509KeyStorageFlags FlagsImport = X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet;

    private readonly WindowsCertificateStore _store;
    private readonly CertificadoValidator _validator;
    private readonly ILocalLogger _logger;

    public WindowsCertificateImportService(
        WindowsCertificateStore store,
        CertificadoValidator validator,
        ILocalLogger logger)
    {
        _store = store;
        _validator = validator;
        _logger = logger;
    }

    public Task<CertImportResult> ImportAsync(
        byte[] pfxBytes, string senha, string? cnpjEsperado = null, CancellationToken ct = default)
    {
        // The token is checked only here, because the import runs synchronously and cannot be
        // interrupted once it starts.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Importar(pfxBytes, senha, cnpjEsperado));
    }

    private CertImportResult Importar(byte[] pfxBytes, string senha, string? cnpjEsperado)
    {
        X509Certificate2Collection colecao;
        try
        {
            colecao = X509CertificateLoader.LoadPkcs12Collection(pfxBytes, senha, FlagsImport);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Senha errada ou .pfx corrompido.
            _logger.Aviso("Falha ao ler o certificado: senha inválida ou arquivo corrompido.");
            // A wrong password and a corrupt file both arrive as CryptographicException, so they
            // share one failure code.
            return CertImportResult.Recusado(CertImportFalha.SenhaInvalidaOuArquivoCorrompido);
        }

        try
        {
            var certificado = SelecionarTitular(colecao);
            if (certificado is null)
            {
                // No certificate in the file has a private key, so this is reported with the same
                // code as the validator's own private-key check.
                _logger.Aviso("Import recusado: o .pfx não contém chave privada.");
                return CertImportResult.Recusado(CertImportFalha.SemChavePrivada);
            }

            // Info is non-null whenever falha is Nenhuma, which makes the null-forgiving use of
            // info on success valid.
            var (falha, info) = _validator.Validar(certificado, cnpjEsperado);
            if (falha != CertImportFalha.Nenhuma)
            {
                _logger.Aviso($"Import recusado (motivo: {falha}).");
                return CertImportResult.Recusado(falha);
            }

            // Intermediárias primeiro, titular ao final.
            foreach (var candidato in colecao)
                if (!ReferenceEquals(candidato, certificado))
                    _store.InstalarIntermediaria(candidato);

            _store.Instalar(certificado);
            _logger.Info($"Certificado importado (thumbprint {certificado.Thumbprint}).");
            return CertImportResult.Ok(info!);
        }
        finally
        {
            // Runs on rejection and on success alike, so each loaded certificate object is
            // disposed, the holder included.
            foreach (var candidato in colecao)
                candidato.Dispose();
        }
    }

    /// <summary>
    /// Escolhe o primeiro certificado da coleção com chave privada, o do titular.
    /// </summary>
    private static X509Certificate2? SelecionarTitular(X509Certificate2Collection colecao)
    {
        foreach (var candidato in colecao)
            if (candidato.HasPrivateKey)
                return candidato;
        return null;
    }
}
