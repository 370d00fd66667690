namespace ColetorNFSe.Core.Adn;

/// <summary>
/// Falha na autenticação do certificado de cliente ou na validação da cadeia do servidor TLS.
/// Nunca é retryable: reprocessar com o mesmo certificado não resolve.
/// </summary>
public sealed class AdnCertificadoException : AdnException
{
    /// <summary>
    /// Pass the original authentication or TLS exception to the innerException overload so the
    /// cause of the failure is kept.
    /// </summary>
    public AdnCertificadoException() { }

    public AdnCertificadoException(string message) : base(message) { }

    public AdnCertificadoException(string message, Exception innerException) : base(message, innerException) { }
}
