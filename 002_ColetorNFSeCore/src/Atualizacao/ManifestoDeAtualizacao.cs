namespace ColetorNFSe.Core.Atualizacao;

/// <summary>
/// Manifesto de atualização: versão, canal, endereço do pacote, hash SHA-256, assinatura e se a
/// atualização é obrigatória.
/// </summary>
public sealed record ManifestoDeAtualizacao(
    string Versao,
    string Canal,
    string Url,
    string Sha256,
    string Assinatura,
    bool Obrigatoria);
