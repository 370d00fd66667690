using System;

namespace ColetorNFSe.Core.Atualizacao;

/// <summary>
/// Lançada quando a atualização é recusada.
/// </summary>
public sealed class AtualizacaoRecusadaException : Exception
{
    /// <summary>
    /// A separate type from AtualizacaoIndisponivelException lets callers handle a refused update
    /// apart from an unavailable one.
    /// </summary>
    public AtualizacaoRecusadaException(string message) : base(message)
    {
    }

    public AtualizacaoRecusadaException(string message, Exception innerException) :
        base(message, innerException)
    {
    }
}

/// <summary>
/// Lançada quando a atualização não está disponível.
/// </summary>
public sealed class AtualizacaoIndisponivelException : Exception
{
    public AtualizacaoIndisponivelException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying error as the inner exception.
    /// </summary>
    public AtualizacaoIndisponivelException(string message, Exception innerException) :
        base(message, innerException)
    {
    }
}
