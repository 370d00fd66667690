namespace ColetorNFSe.Core.Atualizacao;

/// <summary>
/// Resultado da verificação de atualização, com o motivo genérico quando não está ok.
/// </summary>
public sealed record ResultadoDaAtualizacao(bool Ok, string MotivoGenerico = null);
