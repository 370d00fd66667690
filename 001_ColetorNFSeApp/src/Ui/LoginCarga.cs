/*
 * Immutable record pairing the email and password submitted for login.
 */
namespace ColetorNFSe.App.Ui;

public sealed record LoginCarga(string Email, string Senha);
