namespace ColetorNFSe.Core.Coleta;

/// <summary>
/// Outcome of asking for a client's lease. While a lease is active, the scheduler leaves that
/// client out.
/// </summary>
public enum ResultadoLease
{
    Concedido,
    Negado // DEVICE_REVOGADO, SEAT_LIMIT, REFRESH_INVALIDO ou transiente — registra falha e espera um período
}
