/*
 * Immutable record pairing a lease result with optional expiry and owning device id.
 */
namespace ColetorNFSe.Core.Coleta;

public sealed record RespostaLease(ResultadoLease Resultado, DateTimeOffset? ExpiraEm, string? DeviceIdDono);
