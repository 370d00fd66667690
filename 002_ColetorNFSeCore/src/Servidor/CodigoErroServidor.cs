namespace ColetorNFSe.Core.Servidor;

/// <summary>
/// Códigos de erro do contrato do servidor (Servidor.md §2)
/// usados na ponte do Core para o invoker decidir o que fazer.
/// </summary>
public static class CodigoErroServidor
{
    /// <summary>
    /// These values must match the server contract byte for byte. The invoker compares them as
    /// strings, so renaming breaks error handling.
    /// </summary>
    public const string CredenciaisInvalidas = "CREDENCIAIS_INVALIDAS";
    public const string NaoAutenticado = "NAO_AUTENTICADO";
    public const string RefreshInvalido = "REFRESH_INVALIDO";
    /// <summary>
    /// Distinct from RefreshInvalido: it signals reuse of a refresh token rather than simple
    /// expiry.
    /// </summary>
    public const string RefreshReusoDetectado = "REFRESH_REUSO_DETECTADO";
    public const string RateLimit = "RATE_LIMIT";
    public const string DeviceRevogado = "DEVICE_REVOGADO";
    public const string SeatLimit = "SEAT_LIMIT";
    public const string LimiteDeClientes = "LIMITE_DE_CLIENTES";
    public const string ContaJaExiste = "CONTA_JA_EXISTE";
    public const string Validacao = "VALIDACAO";
    public const string TenantForbidden = "TENANT_FORBIDDEN";
    public const string AcessoNegado = "ACESSO_NEGADO";
    public const string NaoEncontrado = "NAO_ENCONTRADO";
    public const string ErroInterno = "ERRO_INTERNO";
}
