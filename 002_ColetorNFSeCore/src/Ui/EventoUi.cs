/*
 * Immutable record of one UI event; the client CNPJ may be null.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record EventoUi(
    long Id,
    string Tipo,
    string? ClienteCnpj,
    string Mensagem,
    string Severidade,
    DateTimeOffset OcorridoEm);
