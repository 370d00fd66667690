namespace ColetorNFSe.Core.Certificados;

/// <summary>
/// Resultado da importação de certificado: sucesso com o certificado importado ou recusa com a falha.
/// </summary>
public sealed record CertImportResult
{
    /// <summary>
    /// Private so only Ok and Recusado build results, keeping Sucesso and Falha consistent.
    /// </summary>
    private CertImportResult(bool sucesso, CertImportFalha falha, CertInfo certificado)
    {
        Sucesso = sucesso;
        Falha = falha;
        Certificado = certificado;
    }

    public bool Sucesso { get; }

    public CertImportFalha Falha { get; }

    public CertInfo Certificado { get; }

    public static CertImportResult Ok(CertInfo certificado) =>
        new CertImportResult(true, CertImportFalha.Nenhuma, certificado);

    /// <summary>
    /// Certificado is null on refusal, so read it only when Sucesso is true.
    /// </summary>
    public static CertImportResult Recusado(CertImportFalha falha) =>
        new CertImportResult(false, falha, null);
}
