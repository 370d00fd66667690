namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Toda falha de I/O, de conexão ou de esquema que vaze do repositório (porque a
/// biblioteca já tentou redisparar sozinha e seguiu falhando).
///
/// Core nao conhece EF Core — e, por isso, nem DbException (contrato.md §1.1).
/// Implementações concretas que lancem seus próprios exceptions precisam
/// embrulhá-los em PersistenciaException antes de deixá-los vazar.
/// </summary>
public sealed class PersistenciaException : Exception
{
    public PersistenciaException() { }
    public PersistenciaException(string message) : base(message) { }
    /// <summary>
    /// Use this overload when wrapping a provider's exception, so the original error and its stack
    /// trace stay reachable through InnerException.
    /// </summary>
    public PersistenciaException(string message, Exception innerException) : base(message, innerException) { }
}
