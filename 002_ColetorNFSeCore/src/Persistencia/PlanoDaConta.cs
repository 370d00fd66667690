namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Estado atual do plano da conta + uso de clientes ativos.
/// </summary>
public sealed record PlanoDaConta(
    string Nome,
    int? LimiteDeClientes,
    int ClientesEmUso);
