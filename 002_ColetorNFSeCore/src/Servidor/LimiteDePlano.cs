namespace ColetorNFSe.Core.Servidor;

// Detalhes do limite do plano que acompanham uma recusa do servidor.
public sealed record LimiteDePlano(string? Plano, int? Limite, int? Consumo);
