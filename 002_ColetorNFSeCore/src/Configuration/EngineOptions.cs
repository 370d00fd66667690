/*
 * Holds the engine's tuning limits as init-only integers with defaults, so the values are fixed
 * once the object is initialized. The unit follows each name's suffix: seconds for most,
 * milliseconds for the pause between pages, and plain counts for clients, pages and attempts.
 */
namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Parâmetros do motor da aplicação — limites por ciclo, leases, backoff
/// transiente, etc.
/// </summary>
public sealed class EngineOptions
{
    public int MaxClientesPorCiclo { get; init; } = 4;
    public int JanelaEmDiaSegundos { get; init; } = 3600;
    public int LeaseTtlSegundos { get; init; } = 900;
    public int LeaseRenovarAntesSegundos { get; init; } = 120;
    public int JanelaBloqueioSegundos { get; init; } = 3600;
    public int JanelaErroCertSegundos { get; init; } = 3600;
    public int BackoffTransienteInicialSegundos { get; init; } = 30;
    public int BackoffTransienteMaximoSegundos { get; init; } = 900;
    public int MaxTentativasErro { get; init; } = 10;
    public int MaxPaginasPorCiclo { get; init; } = 1000;
    /// <summary>
    /// Unlike its neighbours, this delay is in milliseconds, so the default of 3000 is three
    /// seconds.
    /// </summary>
    public int IntervaloEntrePaginasMs { get; init; } = 3000;
    public int ForcarColetaIntervaloMinimoSegundos { get; init; } = 300;
    public int SondagemTimeoutSegundos { get; init; } = 20;
}
