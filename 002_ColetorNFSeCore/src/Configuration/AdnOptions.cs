namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Parâmetros do cliente HTTP da API do ADN.
/// </summary>
public sealed class AdnOptions
{
    /// <summary>
    /// The trailing slash matters if relative paths are resolved against this base.
    /// </summary>
    public string BaseUrl { get; init; } = "https://adn.nfse.gov.br/contribuintes/";
    public int TimeoutSegundos { get; init; } = 100;

    /// <summary>
    /// Número máximo de clientes HTTP mantidos em cache.
    /// </summary>
    public int MaxClientsCache { get; init; } = 16;

    /// <summary>
    /// Pooled connections are dropped after 120 s idle or 300 s of age, whichever comes first.
    /// </summary>
    public int ConexaoIdleTimeoutSegundos { get; init; } = 120;
    public int ConexaoLifetimeSegundos { get; init; } = 300;

    /// <summary>
    /// Concorrência máxima global de chamadas ao ADN.
    /// </summary>
    public int MaxConcorrenciaGlobal { get; init; } = 4;
}
