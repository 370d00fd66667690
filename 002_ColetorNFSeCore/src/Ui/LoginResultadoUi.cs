/*
 * Immutable login result for the UI; the success flag, generic reason and trace id must all be
 * supplied.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record LoginResultadoUi(bool Sucesso, string MotivoGenerico, string TraceId);
