namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>
/// As credenciais de autenticacao da chamada em curso na busca automatica
/// de previa. Valores imutaveis por construcao — não mudam durante a
/// execucao da chamada.</summary>
public readonly record struct CredenciaisDaChamada(string AccessToken, string DeviceId)
{
    /// <summary>Valores nulos — sem credenciais</summary>
    public static CredenciaisDaChamada Nenhuma =>
        new(AccessToken: null, DeviceId: null);

    /// <summary>Fabrica explicita para uma chamada com credenciais</summary>
    public static CredenciaisDaChamada De(string accessToken, string deviceId) =>
        new(AccessToken: accessToken, DeviceId: deviceId);

    /// <summary>Indica se ha algum access_token utilizavel</summary>
    public bool Autenticada => !string.IsNullOrEmpty(AccessToken);
}
