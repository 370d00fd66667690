/*
 * Holds the server's login reply: access and refresh tokens with their expiry, plus account, user
 * and device details.
 */
namespace ColetorNFSe.Core.Servidor;

public sealed record RespostaDeLogin(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiraEm,
    ContaResumo Conta,
    UsuarioResumo Usuario,
    DispositivoDoLogin Device);

public sealed record ContaResumo(long Id, string CnpjEscritorio);

public sealed record UsuarioResumo(long Id, string Email, string Papel);
