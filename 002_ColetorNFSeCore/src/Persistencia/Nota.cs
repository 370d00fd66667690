using ColetorNFSe.Core.Adn;

namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Metadados da nota baixada. O conteúdo é o XML compactado pelo <see cref="DfeDocumento.XmlGZipB64"/>
/// como veio do ADN, decodificado em disco; o banco guarda os metadados para consulta e a
/// idempotência por NSU (<c>spec.md</c> 3.3).
/// </summary>
public sealed record Nota(
    long Id,
    int ClienteId,
    string ChaveAcesso,
    long Nsu,
    TipoDocumentoDFe TipoDocumento,
    SituacaoNota Situacao,
    DateTimeOffset? DataEmissao,
    string? Competencia,
    string CaminhoArquivo,
    string HashSha256,
    long TamanhoBytes,
    DateTimeOffset BaixadaEm,
    string? CnpjEmitente = null,
    string? CnpjTomador = null);
