/*
 * Waits the given interval through Task.Delay, honoring cancellation.
 */
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Infrastructure.Time;

/// <summary>Espera assíncrona baseada em <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</summary>
public sealed class TaskAsyncDelay : IAsyncDelay
{
    public Task EsperarAsync(TimeSpan intervalo, CancellationToken ct)
    {
        // Zero or negative intervals finish at once without observing the token, whereas
        // Task.Delay would wait forever on -1 ms.
        if (intervalo <= TimeSpan.Zero)
        {
            return Task.CompletedTask;
        }

        return Task.Delay(intervalo, ct);
    }
}
