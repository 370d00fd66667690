using System;

namespace ColetorNFSe.Core.Adn;

/// <summary>
/// Erro ao chamar o ADN.
/// </summary>
public class AdnException : Exception
{
    /// <summary>
    /// Not sealed, so more specific ADN errors can derive from it.
    /// </summary>
    public AdnException()
    {
    }

    public AdnException(string message) : base(message)
    {
    }

    public AdnException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
