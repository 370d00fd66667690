/*
 * Immutable result with a success flag and generic reason; Motivo defaults to "Nenhum" and the
 * optional PlanoDaConta to null.
 */
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Core.Ui;

public sealed record RemoverClienteResultado(
    bool Sucesso,
    string MotivoGenerico,
    string Motivo = "Nenhum",
    PlanoDaConta? Plano = null);
