/*
 * Immutable record holding a success flag, an optional path and an optional generic reason.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record AbrirPastaResultado(
    bool Ok,
    string? Caminho,
    string? MotivoGenerico);
