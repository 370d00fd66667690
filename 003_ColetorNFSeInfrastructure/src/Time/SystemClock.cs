using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Infrastructure.Time;

/// <summary>Relógio do sistema: instantes em UTC.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Always UTC, so stored instants compare consistently regardless of the machine's time zone.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
