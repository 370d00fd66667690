/*
 * Immutable result with a success flag; the generic reason and the retry delay in seconds both
 * default to null when omitted.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record ComandoColetaResultado(
    bool Sucesso,
    string? MotivoGenerico = null,
    int? SegundosParaTentarDeNovo = null);
