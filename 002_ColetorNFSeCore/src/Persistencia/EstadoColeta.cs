namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// The scheduler skips Bloqueado, ErroCert and Pausado. Writing one of these clears the lease and
/// next-query times. Estados possiveis no workflow de coleta de cada cliente.
/// </summary>
public enum EstadoColeta
{
    /// <summary>Nunca executado ou limpo apos erro — sera coletado no proximo ciclo.</summary>
    Drenando,

    /// <summary>Base completa — ultima coleta terminou sem pendencia.</summary>
    EmDia,
    Dormindo,
    Bloqueado,

    /// <summary>
    /// Ultima coleta encontrou falha sistemica (certificado, TLS, token).
    /// Intervencao manual pode ser necessaria antes da proxima tentativa automatica.
    /// </summary>
    ErroCert,
    Pausado
}
