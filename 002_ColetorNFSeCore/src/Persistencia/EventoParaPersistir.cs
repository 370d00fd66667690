namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Entrada do ponto único de persistência de evento baixado.
/// </summary>
/// <param name="SituacaoResultante">
/// Situação que a nota assume após este evento. Null = desconhecida:
/// o chamador passa null pra NÃO mexer na situação atual.
/// </param>
public sealed record EventoParaPersistir(
    string ChaveNfseReferenciada,
    string TipoEvento,
    int NumSeq,
    long Nsu,
    string CaminhoArquivo,
    string HashSha256,
    DateTimeOffset BaixadaEm,
    SituacaoNota? SituacaoResultante = null);
