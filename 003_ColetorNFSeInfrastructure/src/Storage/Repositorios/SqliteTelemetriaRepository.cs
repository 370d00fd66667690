using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>
/// Repositório da telemetria diária sobre o SQLite do coletor.
/// </summary>
public sealed class SqliteTelemetriaRepository : ITelemetriaRepository
{
    // Não é apresentação: a data do dia é a chave de agrupamento no banco.
    private const string FormatoDaData = "yyyy-MM-dd";

    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;

    /// <summary>Cria o repositório sobre a fábrica de conexões.</summary>
    public SqliteTelemetriaRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    /// <summary>Soma notas transitadas ao contador do dia.</summary>
    public Task AcumularNotasAsync(DateOnly data, int quantidade, CancellationToken ct = default) =>
        EmTransacaoAsync(data, async (conexao, transacao) =>
            await UpsertDoDiaAsync(conexao, transacao, data, quantidade, certs: null, ct).ConfigureAwait(false), ct);

    /// <summary>
    /// Soma uma falha ao histograma do dia, criando a linha do dia se ainda não existir.
    /// </summary>
    /// <remarks>
    /// A linha do dia e o ajuste do histograma moram na mesma transação, embrulhadas em
    /// EmTransacaoAsync: ou os dois aparecem juntos no commit, ou nenhum dos dois é gravado.
    /// </remarks>
    public Task AcumularFalhaAsync(DateOnly data, MotivoDeFalhaColeta motivo, CancellationToken ct = default) =>
        EmTransacaoAsync(data, async (conexao, transacao) =>
        {
            // With notas 0 and certs null the upsert only creates the day row or bumps its versao,
            // so every failure also marks the day as changed for sending.
            await UpsertDoDiaAsync(conexao, transacao, data, notas: 0, certs: null, ct).ConfigureAwait(false);

            await using SqliteCommand comando = conexao.CreateCommand();
            comando.Transaction = transacao;
            comando.CommandText =
                """
                INSERT INTO telemetria_erros (data, chave, contagem) VALUES ($data, $chave, 1)
                ON CONFLICT(data, chave) DO UPDATE SET
                    contagem = telemetria_erros.contagem + 1;
                """;
            // Histogram rows use the same yyyy-MM-dd key as telemetria_diaria, which is how
            // ListarAsync matches them to their day.
            comando.Parameters.AddWithValue("$data", Chave(data));
            comando.Parameters.AddWithValue("$chave", MotivoDeFalhaColetaExtensions.ParaChaveDeTelemetria(motivo));

            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>Soma uma consulta no balde de latência informado.</summary>
    public Task AcumularLatenciaAsync(DateOnly data, int bucketMs, CancellationToken ct = default) =>
        EmTransacaoAsync(data, async (conexao, transacao) =>
        {
            // Same as for failures: the day row must exist and its versao advances before the
            // latency bucket is incremented.
            await UpsertDoDiaAsync(conexao, transacao, data, notas: 0, certs: null, ct).ConfigureAwait(false);

            await using SqliteCommand comando = conexao.CreateCommand();
            comando.Transaction = transacao;
            comando.CommandText =
                """
                INSERT INTO telemetria_latencia (data, bucket_ms, contagem) VALUES ($data, $bucket, 1)
                ON CONFLICT(data, bucket_ms) DO UPDATE SET
                    contagem = telemetria_latencia.contagem + 1;
                """;
            comando.Parameters.AddWithValue("$data", Chave(data));
            comando.Parameters.AddWithValue("$bucket", bucketMs);

            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>Registra quantos certificados estão expirando, em um único número por dia.</summary>
    public Task DefinirCertsExpirandoAsync(DateOnly data, int quantidade, CancellationToken ct = default) =>
        EmTransacaoAsync(data, async (conexao, transacao) =>
            await UpsertDoDiaAsync(conexao, transacao, data, notas: 0, certs: quantidade, ct).ConfigureAwait(false), ct);

    /// <summary>Registra a versão do dia confirmada pelo envio, sem regredir uma versão já enviada.</summary>
    public Task ConfirmarEnvioAsync(DateOnly data, long versao, CancellationToken ct = default) =>
        ExecutarAsync(
            """
            UPDATE telemetria_diaria
               SET versao_enviada = $versao, atualizado_por = $usuario, atualizado_em = $agora
             WHERE data = $data AND versao_enviada < $versao;
            """,
            comando => comando.Parameters.AddWithValue("$versao", versao),
            data, ct);

    /// <summary>Marca um dia como inelegível para transmissão.</summary>
    public Task QuarentenarAsync(DateOnly data, CancellationToken ct = default) =>
        ExecutarAsync(
            """
            UPDATE telemetria_diaria
               SET quarentena = 1, atualizado_por = $usuario, atualizado_em = $agora
             WHERE data = $data;
            """,
            _ => { },
            data, ct);

    /// <summary>Apaga os dias anteriores à data informada.</summary>
    public Task PurgarAnterioresAsync(DateOnly limite, CancellationToken ct = default) =>
        ExecutarAsync(
            "DELETE FROM telemetria_diaria WHERE data < $data;", _ => { }, limite, ct);

    /// <summary>Lista o intervalo com os dois contadores e os dois histogramas que o dia tem, num para muitos.</summary>
    public async Task<IReadOnlyList<TelemetriaDoDia>> ListarAsync(DateOnly de, DateOnly ate, CancellationToken ct = default)
    {
        SqliteConnection conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            // Os histogramas são lidos inteiros e casados com os dias em memória, o que evita
            // um JOIN num schema que queremos manter simples para a outra ponta ler direto.
            Dictionary<string, Dictionary<string, long>> erros = await LerFilhasAsync(
                conexao,
                "SELECT data, chave, contagem FROM telemetria_erros;",
                leitor => leitor.GetString(1),
                ct).ConfigureAwait(false);

            Dictionary<string, Dictionary<int, long>> latencias = await LerFilhasAsync(
                conexao,
                "SELECT data, bucket_ms, contagem FROM telemetria_latencia;",
                leitor => leitor.GetInt32(1),
                ct).ConfigureAwait(false);

            List<TelemetriaDoDia> dias = [];
            await using SqliteCommand comando = conexao.CreateCommand();
            comando.CommandText =
                """
                SELECT data, notas_coletadas, certs_expirando, versao, versao_enviada, quarentena
                  FROM telemetria_diaria
                 WHERE data >= $de AND data <= $ate
                 ORDER BY data;
                """;
            // The yyyy-MM-dd text key sorts in the same order as the dates, so string comparison
            // and ORDER BY give the correct range and order.
            comando.Parameters.AddWithValue("$de", Chave(de));
            comando.Parameters.AddWithValue("$ate", Chave(ate));

            await using SqliteDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leitor.ReadAsync(ct).ConfigureAwait(false))
            {
                // The text key is reused to look up both histograms, so it must match the format
                // written by Chave exactly.
                var chaveDoDia = leitor.GetString(0);
                dias.Add(new TelemetriaDoDia(
                    Data: DateOnly.ParseExact(chaveDoDia, FormatoDaData),
                    Versao: leitor.GetInt64(3),
                    VersaoEnviada: leitor.GetInt64(4),
                    Quarentena: leitor.GetInt64(5) != 0,
                    NotasColetadas: leitor.GetInt32(1),
                    CertsExpirando: leitor.GetInt32(2),
                    ErrosPorChave: erros.TryGetValue(chaveDoDia, out Dictionary<string, long>? eMap)
                        ? eMap.ToDictionary(p => p.Key, p => (int)p.Value)
                        : new Dictionary<string, int>(StringComparer.Ordinal),
                    LatenciaPorBucket: latencias.TryGetValue(chaveDoDia, out Dictionary<int, long>? lMap)
                        ? lMap.ToDictionary(p => p.Key, p => p.Value)
                        : []));
            }

            return dias;
        }
        finally
        {
            await conexao.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task UpsertDoDiaAsync(
        SqliteConnection conexao, SqliteTransaction transacao, DateOnly data,
        int notas, int? certs, CancellationToken ct)
    {
        await using SqliteCommand comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        // On a new day versao starts at 1 and versao_enviada at 0, so the day is pending; each
        // later upsert adds 1. Example: three writes give versao 3 while versao_enviada stays 0
        // until ConfirmarEnvioAsync.
        comando.CommandText =
            """
            INSERT INTO telemetria_diaria (
                data, notas_coletadas, certs_expirando, versao, versao_enviada, quarentena,
                criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES ($data, $notas, COALESCE($certs, 0), 1, 0, 0, $usuario, $agora, $usuario, $agora)
            ON CONFLICT(data) DO UPDATE SET
                notas_coletadas = telemetria_diaria.notas_coletadas + $notas,
                certs_expirando = COALESCE($certs, telemetria_diaria.certs_expirando),
                versao          = telemetria_diaria.versao + 1,
                atualizado_por  = $usuario,
                atualizado_em   = $agora;
            """;
        comando.Parameters.AddWithValue("$data", Chave(data));
        comando.Parameters.AddWithValue("$notas", notas);
        // A null certs becomes SQL NULL so COALESCE keeps the stored count; only
        // DefinirCertsExpirandoAsync passes a value, which replaces it rather than adding.
        comando.Parameters.AddWithValue("$certs", (object?)certs ?? DBNull.Value);
        comando.Parameters.AddWithValue("$usuario", Auditoria.UsuarioAtual);
        comando.Parameters.AddWithValue("$agora", Auditoria.FormatarData(_clock.UtcNow));

        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task ExecutarAsync(string sql, Action<SqliteCommand> parametros, DateOnly data, CancellationToken ct)
    {
        // No transaction here: each call runs a single statement, which SQLite applies atomically
        // on its own.
        SqliteConnection conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            await using SqliteCommand comando = conexao.CreateCommand();
            comando.CommandText = sql;
            // $usuario and $agora are always bound, even for SQL that does not use them, such as
            // the DELETE in PurgarAnterioresAsync.
            comando.Parameters.AddWithValue("$data", Chave(data));
            comando.Parameters.AddWithValue("$usuario", Auditoria.UsuarioAtual);
            comando.Parameters.AddWithValue("$agora", Auditoria.FormatarData(_clock.UtcNow));
            // The caller's extra parameters are added last, after the shared ones.
            parametros(comando);

            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await conexao.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task EmTransacaoAsync(
        DateOnly data, Func<SqliteConnection, SqliteTransaction, Task> corpo, CancellationToken ct)
    {
        // The cast assumes the factory returns a SqliteConnection; any other DbConnection throws
        // InvalidCastException here.
        SqliteConnection conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            // Atômico: a linha do dia e os acúmulos por falha e latência nascem na mesma
            // transação, ou nenhum nasce.
            await using SqliteTransaction transacao = (SqliteTransaction)await conexao.BeginTransactionAsync(ct)
                .ConfigureAwait(false);

            // If corpo throws, CommitAsync is skipped and disposing the transaction rolls it back,
            // so no partial day row is left.
            await corpo(conexao, transacao).ConfigureAwait(false);

            await transacao.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The transaction was declared inside the try, so it is disposed before the connection
            // that owns it.
            await conexao.DisposeAsync().ConfigureAwait(false);
        }
    }

    // Agrupa por dia as linhas de um histograma (data, chave, contagem), para que o
    // chamador busque o histograma de cada dia em O(1).
    private static async Task<Dictionary<string, Dictionary<TChave, long>>> LerFilhasAsync<TChave>(
        SqliteConnection conexao, string sql,
        Func<SqliteDataReader, TChave> lerChave, CancellationToken ct)
        where TChave : notnull
    {
        Dictionary<string, Dictionary<TChave, long>> porDia = new(StringComparer.Ordinal);

        await using SqliteCommand comando = conexao.CreateCommand();
        comando.CommandText = sql;
        await using SqliteDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            var dia = leitor.GetString(0);
            if (!porDia.TryGetValue(dia, out Dictionary<TChave, long>? mapa))
            {
                mapa = new Dictionary<TChave, long>();
                porDia[dia] = mapa;
            }

            // The key is assigned, not added, so a repeated (day, key) row overwrites the earlier
            // count instead of throwing.
            mapa[lerChave(leitor)] = leitor.GetInt64(2);
        }

        return porDia;
    }

    // Chave do dia no banco, no formato yyyy-MM-dd.
    private static string Chave(DateOnly data) => data.ToString(FormatoDaData);
}
