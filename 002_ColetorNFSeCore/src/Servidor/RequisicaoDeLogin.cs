namespace ColetorNFSe.Core.Servidor;

/// <summary>Corpo da requisição de login ao servidor.</summary>
public sealed record RequisicaoDeLogin(
    string Email,
    string Senha,
    string DeviceId,
    string NomeMaquina,
    string VersaoApp);
