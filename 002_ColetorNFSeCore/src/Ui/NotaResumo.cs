/*
 * Immutable summary of one note; competence and issue date may be null.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record NotaResumo(
    string ChaveAcesso,
    long Nsu,
    string TipoDocumento,
    string Situacao,
    string Papel,
    string? Competencia,
    DateTimeOffset? DataEmissao,
    DateTimeOffset BaixadaEm);
