namespace ColetorNFSe.Core.Adn;

/// <summary>
/// Resposta fora do esquema esperado: HTTP 200 com corpo malformado, XML inválido ou lote com NSUs fora de ordem.
/// Não é retryable: repetir a mesma requisição tende a reproduzir o mesmo problema.
/// </summary>
public sealed class AdnRespostaInvalidaException : AdnException
{
    public AdnRespostaInvalidaException() { }

    public AdnRespostaInvalidaException(string message) : base(message) { }

    /// <summary>
    /// When a parse error triggers this, pass it as inner so the cause of the malformed body is
    /// kept.
    /// </summary>
    public AdnRespostaInvalidaException(string message, Exception innerException) : base(message, innerException) { }
}
