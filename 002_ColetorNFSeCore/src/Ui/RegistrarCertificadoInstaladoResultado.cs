/*
 * Immutable result pairing a success flag and generic reason with the ClienteDashboard concerned;
 * Motivo defaults to "Nenhum" and PlanoCheio to null.
 */
using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Core.Ui;

public sealed record RegistrarCertificadoInstaladoResultado(
    bool Sucesso,
    string MotivoGenerico,
    ClienteDashboard Cliente,
    string Motivo = "Nenhum",
    LimiteDePlano? PlanoCheio = null);
