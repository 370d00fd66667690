namespace ColetorNFSe.Core.Adn;

/// <summary>
/// Falha ao decodificar uma entrada do lote da NFS-e Nacional (base64 → gzip → XML UTF-8). Não é
/// <see cref="AdnException"/> porque a falha nasce na decodificação, offline, e a recomendação de retry do
/// <c>AdnException</c> não se aplica.
/// </summary>
public sealed class DfeDecodeException : Exception
{
    /// <summary>
    /// Handlers that catch only AdnException never see decode failures, so catch this type
    /// separately.
    /// </summary>
    public DfeDecodeException() { }

    public DfeDecodeException(string message) : base(message) { }

    public DfeDecodeException(string message, Exception innerException) : base(message, innerException) { }
}
