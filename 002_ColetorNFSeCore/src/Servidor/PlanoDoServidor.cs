namespace ColetorNFSe.Core.Servidor;

/// <summary>Situação do plano da conta devolvida pelo servidor.</summary>
public sealed record PlanoDoServidor(string Nome, int? LimiteDeClientes, int ClientesEmUso);
