namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// The default is 5000 ms, so a blocked write waits up to five seconds.
/// </summary>
public sealed class SqliteOptions
{
    /// <summary>
    /// Tempo em milissegundos que o SQLite espera por um lock antes de erro <c>SQLITE_BUSY</c>.
    /// </summary>
    public int BusyTimeoutMs { get; init; } = 5000;
}
