namespace ColetorNFSe.Core.Adn;

/// <summary>
/// Falha transiente de comunicação: timeout, erro de rede, indisponibilidade momentânea.
/// Retryable.
/// </summary>
public sealed class AdnTransienteException : AdnException
{
    public AdnTransienteException() { }

    public AdnTransienteException(string message) : base(message) { }

    /// <summary>
    /// Keep the timeout or network exception as inner so the cause stays inspectable.
    /// </summary>
    public AdnTransienteException(string message, Exception innerException) : base(message, innerException) { }
}
