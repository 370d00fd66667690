using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Storage;

/// <summary>
/// Abre conexões SQLite com os pragmas operacionais aplicados: WAL (leitor e escritor não
/// bloqueiam entre si), foreign keys ligadas e busy_timeout (evita <c>SQLITE_BUSY</c> imediato
/// sob concorrência).
/// </summary>
public sealed class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly IAppPaths _paths;
    private readonly SqliteOptions _options;
    private readonly string _connectionString;

    public SqliteConnectionFactory(IAppPaths paths, IOptions<ColetorOptions> options)
    {
        _paths = paths;
        _options = options.Value.Sqlite;

        // DefaultTimeout is in whole seconds: 2500 ms gives 2, and anything under 1000 ms would
        // give 0, so Math.Max raises it to 1.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _paths.DatabaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            DefaultTimeout = Math.Max(1, _options.BusyTimeoutMs / 1000)
        }.ToString();
    }

    public async Task<DbConnection> OpenAsync(CancellationToken ct = default)
    {
        // ReadWriteCreate creates the database file but not a missing folder.
        Directory.CreateDirectory(_paths.BaseDirectory);

        SqliteConnection connection = new(_connectionString);

        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await AplicarPragmasAsync(connection, ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A connection that fails to open or configure is disposed here so it is not leaked.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task AplicarPragmasAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using SqliteCommand comando = connection.CreateCommand();
        // Runs on every open because foreign_keys and busy_timeout apply per connection.
        comando.CommandText =
            "PRAGMA journal_mode=WAL;\n" +
            "PRAGMA foreign_keys=ON;\n" +
            $"PRAGMA busy_timeout={_options.BusyTimeoutMs};\n" +
            "PRAGMA synchronous=NORMAL;";
        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
