namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// The scheduler skips Bloqueado, ErroCert and Pausado. Writing one of these clears the lease and
/// next-query times.
/// </summary>
public enum EstadoColeta
{
    Drenando,
    EmDia,
    Dormindo,
    Bloqueado,
    ErroCert,
    Pausado
}
