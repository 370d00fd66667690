/*
 * Brings the SQLite schema up to the newest embedded script. It creates the schema_version table
 * if it is absent, reads the highest recorded version, then finds every assembly resource whose
 * name matches the script pattern. It runs only the scripts above that version, in ascending
 * version order. ApplyPendingAsync does all of this on one connection from the factory.
 * AplicarAsync commits each script together with its schema_version row. A failing script stops
 * the loop, and the earlier scripts of the same run stay committed.
 */
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage;

/// <summary>
/// Aplica as migrations SQL embutidas no assembly (resources <c>Data/Migrations/V###__desc.sql</c>)
/// de forma atômica e versionada. Cada script roda em uma única transação — se falhar, nada é
/// aplicado e o erro sobe como <see cref="PersistenciaException"/> (spec 6.4: o app não inicia com
/// banco parcial).
/// </summary>
public sealed class MigrationRunner : IMigrationRunner
{
    /// <summary>
    /// The pattern is not anchored at the start, so a namespaced resource name matches on its tail:
    /// 'X.Data.Migrations.V007__add_index.sql' gives version 7 and description 'add_index'. Names
    /// with fewer than three digits, or with a dot in the description, do not match and are skipped
    /// without notice.
    /// </summary>
    private static readonly Regex NomeDoScript = new(
        @"V(?<versao>\d{3,})__(?<descricao>[^.]+)\.sql$",
        RegexOptions.Compiled);

    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;

    public MigrationRunner(IDbConnectionFactory connectionFactory, IClock clock, ILocalLogger logger)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
        _logger = logger;
    }

    public async Task<int> GetCurrentVersionAsync(CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await GarantirTabelaDeVersaoAsync(conexao, ct).ConfigureAwait(false);
        return await LerVersaoAtualAsync(conexao, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the version reached. With 2 recorded and scripts 1 to 4 embedded, it applies 3 then
    /// 4 and returns 4. With nothing pending, it returns the recorded version unchanged.
    /// </summary>
    public async Task<int> ApplyPendingAsync(CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await GarantirTabelaDeVersaoAsync(conexao, ct).ConfigureAwait(false);

        int versaoAtual = await LerVersaoAtualAsync(conexao, ct).ConfigureAwait(false);

        foreach (ScriptMigracao script in DescobrirScriptsEmbutidos().Where(script => script.Versao > versaoAtual))
        {
            // The factory must hand back a SqliteConnection, because this cast throws for any
            // other DbConnection.
            await AplicarAsync((SqliteConnection)conexao, script, ct).ConfigureAwait(false);
            versaoAtual = script.Versao;
            _logger.Info($"Migration V{script.Versao:D3} aplicada ({script.Descricao}).");
        }

        return versaoAtual;
    }

    private async Task AplicarAsync(SqliteConnection conexao, ScriptMigracao script, CancellationToken ct)
    {
        await using SqliteTransaction transacao = (SqliteTransaction)await conexao
            .BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            await using (SqliteCommand comandoScript = conexao.CreateCommand())
            {
                // Both commands are bound to the same transaction, so the script's statements and
                // its version row commit or roll back as one unit.
                comandoScript.Transaction = transacao;
                comandoScript.CommandText = script.Sql;
                await comandoScript.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await using (SqliteCommand comandoVersao = conexao.CreateCommand())
            {
                comandoVersao.Transaction = transacao;
                comandoVersao.CommandText =
                    "INSERT INTO schema_version (versao, descricao, aplicada_em) " +
                    "VALUES ($versao, $descricao, $aplicadaEm);";
                comandoVersao.Parameters.AddWithValue("$versao", script.Versao);
                comandoVersao.Parameters.AddWithValue("$descricao", script.Descricao);
                // Stored as round-trip ISO-8601 text from the injected clock, the same format
                // Auditoria uses for dates.
                comandoVersao.Parameters.AddWithValue("$aplicadaEm", _clock.UtcNow.ToString("o"));
                await comandoVersao.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await transacao.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // After the rollback the recorded version is unchanged, so the next run retries the
            // same script. Two resources with the same version also end here, because the second
            // insert violates the schema_version primary key.
            await transacao.RollbackAsync(ct).ConfigureAwait(false);
            throw new PersistenciaException(
                $"Falha ao aplicar a migration V{script.Versao:D3} ({script.Descricao}). " +
                "Banco permanece na versão anterior.",
                ex);
        }
    }

    private static async Task<int> LerVersaoAtualAsync(DbConnection conexao, CancellationToken ct)
    {
        await using DbCommand comando = conexao.CreateCommand();
        // COALESCE turns an empty table into 0, so a fresh database applies every script. SQLite
        // returns the value as a 64-bit integer, which is why Convert.ToInt32 is used.
        comando.CommandText = "SELECT COALESCE(MAX(versao), 0) FROM schema_version;";
        object? valor = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return valor is null or DBNull ? 0 : Convert.ToInt32(valor);
    }

    private static async Task GarantirTabelaDeVersaoAsync(DbConnection conexao, CancellationToken ct)
    {
        await using DbCommand comando = conexao.CreateCommand();
        // IF NOT EXISTS lets this run on every call without failing once the table already exists.
        comando.CommandText =
            "CREATE TABLE IF NOT EXISTS schema_version (\r\n" +
            "    versao      INTEGER NOT NULL PRIMARY KEY,\r\n" +
            "    descricao   TEXT    NOT NULL,\r\n" +
            "    aplicada_em TEXT    NOT NULL\r\n" +
            ");";
        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static List<ScriptMigracao> DescobrirScriptsEmbutidos()
    {
        Assembly assembly = typeof(MigrationRunner).Assembly;
        List<ScriptMigracao> scripts = new();

        foreach (string nomeDoRecurso in assembly.GetManifestResourceNames())
        {
            Match match = NomeDoScript.Match(nomeDoRecurso);
            if (!match.Success)
            {
                continue;
            }

            using Stream stream = assembly.GetManifestResourceStream(nomeDoRecurso)
                ?? throw new PersistenciaException($"Recurso embarcado '{nomeDoRecurso}' não pôde ser aberto.");
            using StreamReader leitor = new(stream);

            scripts.Add(new ScriptMigracao(
                int.Parse(match.Groups["versao"].Value),
                match.Groups["descricao"].Value,
                leitor.ReadToEnd()));
        }

        // Sorting here lets ApplyPendingAsync rely on ascending order, whatever order the manifest
        // lists the resources in.
        return scripts.OrderBy(script => script.Versao).ToList();
    }

    private sealed record ScriptMigracao(int Versao, string Descricao, string Sql);
}
