namespace ColetorNFSe.Core.Servidor;

// Lançada quando uma operação autenticada é tentada sem sessão ativa.
// A camada que captura decide o que fazer.
public sealed class SemSessaoException : ServidorException
{
    /// <summary>
    /// Unlike the base class, the parameterless constructor supplies a default message.
    /// </summary>
    public SemSessaoException() : base("Não há sessão ativa neste dispositivo.") { }
    public SemSessaoException(string message) : base(message) { }
    public SemSessaoException(string message, Exception innerException) : base(message, innerException) { }
}
