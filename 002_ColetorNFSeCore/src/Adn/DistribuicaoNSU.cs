namespace ColetorNFSe.Core.Adn;

/// <summary>Uma entrada do lote de distribuição — uma resposta do ADN a uma consulta com NSU.</summary>
/// <param name="Nsu">
/// Número sequencial do documento na sequência de distribuição do ADN.
/// </param>
/// <param name="ChaveAcesso">
/// Chave de acesso da NFS-e.
/// </param>
/// <param name="TipoDocumento"><c>NFSE</c> ou <c>EVENTO</c>.</param>
/// <param name="TipoEvento">
/// Para relato de Evento: <c>PRE</c> (prestador), <c>TOM</c> (tomador), <c>INT</c> (intermediário).
/// Ausente quando <see cref="TipoDocumento"/> é <c>NFSE</c>.
/// </param>
/// <param name="ArquivoXml">Conteúdo do documento, em base64 do XML gzip-comprimido.</param>
/// <param name="DataHoraGeracao">RFC3339 com offset.</param>
public sealed record DistribuicaoNSU(
    long Nsu,
    string ChaveAcesso,
    TipoDocumentoDFe TipoDocumento,
    TipoEventoDFe? TipoEvento,
    string ArquivoXml,
    DateTimeOffset? DataHoraGeracao);
