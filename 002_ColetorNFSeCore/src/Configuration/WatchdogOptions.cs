namespace ColetorNFSe.Core.Configuration;

public sealed class WatchdogOptions
{
    /// <summary>
    /// Backoff de auto-restart do worker quando ocorre crash inesperado.
    /// </summary>
    public int BackoffInicialSegundos { get; init; } = 5;
    /// <summary>
    /// The restart delay runs from 5 s up to a 300 s ceiling.
    /// </summary>
    public int BackoffMaximoSegundos { get; init; } = 300;
}
