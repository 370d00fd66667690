/*
 * Stores and reads plain key/value settings in the configuracao table, opening a new connection
 * from the injected factory on each call. Reads return the raw text value. Writes are upserts that
 * stamp the current user and the clock's UTC time for audit.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>Implementação SQLite do <see cref="IConfiguracaoRepository"/>, sobre <c>configuracao</c> (§15.3).</summary>
public sealed class SqliteConfiguracaoRepository : IConfiguracaoRepository
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;

    public SqliteConfiguracaoRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    /// <summary>
    /// Returns null both when no row has this key and when the stored valor is NULL. Otherwise the
    /// scalar is cast straight to string, so the column is expected to hold text.
    /// </summary>
    public async Task<string?> ObterAsync(string chave, CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT valor FROM configuracao WHERE chave = $chave;";
        comando.Parameters.AddWithValue("$chave", chave);

        var resultado = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return resultado is null or DBNull ? null : (string)resultado;
    }

    public async Task DefinirAsync(string chave, string valor, CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        var agora = Auditoria.FormatarData(_clock.UtcNow);
        var usuario = Auditoria.UsuarioAtual;

        await using var comando = conexao.CreateCommand();
        // For a new key, all six columns get the same user and timestamp. For an existing key,
        // only valor and the atualizado_* pair change, so criado_por and criado_em keep the values
        // from the first write.
        comando.CommandText = """
            INSERT INTO configuracao (chave, valor, criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES ($chave, $valor, $usuario, $agora, $usuario, $agora)
            ON CONFLICT(chave) DO UPDATE SET
                valor = excluded.valor,
                atualizado_por = excluded.atualizado_por,
                atualizado_em = excluded.atualizado_em;
            """;
        comando.Parameters.AddWithValue("$chave", chave);
        comando.Parameters.AddWithValue("$valor", valor);
        comando.Parameters.AddWithValue("$usuario", usuario);
        comando.Parameters.AddWithValue("$agora", agora);

        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
