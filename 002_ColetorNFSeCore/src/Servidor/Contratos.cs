namespace ColetorNFSe.Core.Servidor;

// DTOs do contrato do servidor, para o cliente falar em records .NET em vez de
// JSON cru.

public sealed record RespostaDeCliente(
    long Id,
    string Cnpj,
    string Apelido,
    bool Ativo);

/// <summary>
/// Removal answers with the server's plan, not the removed client.
/// </summary>
public sealed record RespostaDaRemocaoDeCliente(PlanoDoServidor Plano);

public sealed record RequisicaoDeAquisicaoDeLease(string DeviceId, int? TtlSegundos = null);

public sealed record RequisicaoDeLiberacaoDeLease(string DeviceId);

/// <summary>
/// ExpiraEm and DeviceIdDono may both be null.
/// </summary>
public sealed record RespostaDeLeaseHttp(string Resultado, DateTimeOffset? ExpiraEm, string? DeviceIdDono);
