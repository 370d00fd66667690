using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>
/// Repositório de <see cref="Nota"/> sobre o SQLite da Infrastructure.
/// </summary>
public sealed class SqliteNotaRepository : INotaRepository
{
    // Toda query que termina num Nota usa esta lista: o MapearNota lê por posição
    // (0..13), então o SELECT precisa manter esta ordem.
    private const string ColunasNota =
        "SELECT id, cliente_id, chave_acesso, nsu, tipo_documento, situacao, data_emissao, " +
        "competencia, caminho_arquivo, hash_sha256, tamanho_bytes, baixada_em, cnpj_emitente, cnpj_tomador";

    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Cria o repositório sobre a fábrica de conexões.
    /// </summary>
    public SqliteNotaRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Lista as notas do cliente em ordem cronológica (NSU), filtrando por competência
    /// no padrão "YYYY-MM" quando informada.
    /// </summary>
    /// <param name="competencia">Competência no formato "YYYY-MM" ou null para todas.</param>
    public async Task<IReadOnlyList<Nota>> ListarPorClienteAsync(
        int clienteId,
        string? competencia = null,
        CancellationToken ct = default)
    {
        // A blank or whitespace-only competência is treated like null, so the query returns every
        // period instead of matching an empty string.
        var filtrarPorCompetencia = !string.IsNullOrWhiteSpace(competencia);

        // O filtro de competência entra na query só quando pedido, para usar o
        // parâmetro tipado; nunca concatenamos o valor na SQL.
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand comando = conexao.CreateCommand();
        // The WHERE and ORDER BY are appended after ColunasNota, so the column order the mapper
        // relies on stays fixed whichever filter is used.
        comando.CommandText =
            ColunasNota + " FROM notas " +
            "WHERE cliente_id = $clienteId" +
            (filtrarPorCompetencia ? " AND competencia = $competencia" : string.Empty) +
            " ORDER BY nsu;";
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));
        if (filtrarPorCompetencia)
        {
            // The null-forgiving operator holds because this branch only runs when
            // filtrarPorCompetencia proved the value non-blank.
            comando.Parameters.Add(new SqliteParameter("$competencia", competencia!));
        }

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        List<Nota> notas = [];
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            notas.Add(MapearNota(leitor));
        }

        return notas;
    }

    /// <summary>
    /// Lista as competências ("YYYY-MM") presentes nas notas do cliente, em ordem decrescente.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListarCompetenciasAsync(
        int clienteId,
        CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand comando = conexao.CreateCommand();
        comando.CommandText =
            """
            SELECT DISTINCT competencia
            FROM notas
            WHERE cliente_id = $clienteId
            ORDER BY competencia DESC;
            """;
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        List<string> competencias = [];
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            // GetString throws on a NULL competencia, so this relies on every stored note having a
            // period.
            competencias.Add(leitor.GetString(0));
        }

        return competencias;
    }

    /// <summary>
    /// Conta as notas emitidas por uma empresa em uma competência.
    /// </summary>
    /// <remarks>
    /// "Emitida" tem uma definição mais larga que "CNPJ do emitente é o do cliente". A nota conta quando:
    /// <list type="bullet">
    ///   <item><description>o tomador é nulo: consumidor final, ou nota anterior às colunas de CNPJ;</description></item>
    ///   <item><description>o tomador é outro CNPJ: a nota é do cliente;</description></item>
    ///   <item><description>o emitente é o CNPJ do cliente, mesmo que ele também seja o tomador.</description></item>
    /// </list>
    /// Fica de fora só a nota em que o cliente é o tomador e outra empresa é a emitente.
    /// </remarks>
    public async Task<int> ContarPorClienteECompetenciaAsync(
        int clienteId,
        string competencia,
        CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand comando = conexao.CreateCommand();
        // The JOIN to clientes means a client id with no row in clientes counts zero, even if
        // notes exist for it.
        comando.CommandText =
            """
            SELECT COUNT(*)
            FROM notas n
            JOIN clientes c ON c.id = n.cliente_id
            WHERE n.cliente_id = $clienteId
              AND n.competencia = $competencia
              AND (n.cnpj_tomador IS NULL          -- consumidor final, ou nota anterior às colunas
                   OR n.cnpj_tomador <> c.cnpj     -- o tomador é outro: a nota é do cliente
                   OR n.cnpj_emitente = c.cnpj);   -- cliente nas duas pontas: conta como emitida
            """;
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));
        comando.Parameters.Add(new SqliteParameter("$competencia", competencia));

        object? resultado = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) always yields one row, so the scalar is never null; SQLite returns it as a
        // 64-bit integer, which Convert narrows to int.
        return Convert.ToInt32(resultado);
    }

    /// <summary>Conta todas as notas de um cliente, independente de competência.</summary>
    public async Task<int> ContarPorClienteAsync(int clienteId, CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand comando = conexao.CreateCommand();
        comando.CommandText =
            "SELECT COUNT(*) FROM notas WHERE cliente_id = $clienteId;";
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));

        object? resultado = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(resultado);
    }

    /// <summary>
    /// Obtém uma nota pela chave de acesso do cliente informado.
    /// </summary>
    public async Task<Nota?> ObterPorChaveAcessoAsync(
        int clienteId,
        string chaveAcesso,
        CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand comando = conexao.CreateCommand();
        comando.CommandText =
            ColunasNota + " FROM notas " +
            "WHERE cliente_id = $clienteId AND chave_acesso = $chaveAcesso;";
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));
        comando.Parameters.Add(new SqliteParameter("$chaveAcesso", chaveAcesso));

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Only the first row is mapped; if the key matched more than one row for the client, the
        // rest would be ignored.
        return await leitor.ReadAsync(ct).ConfigureAwait(false) ? MapearNota(leitor) : null;
    }

    // --- Helpers de leitura/escrita ----------------------------------------

    // Mapeia a linha para o record por posição (0..13, na ordem de ColunasNota).
    // baixada_em é TEXT lido com InvariantCulture; data_emissao e os cnpjs saem como null
    // quando a coluna é nula.
    private static Nota MapearNota(DbDataReader leitor) =>
        new(
            Id: leitor.GetInt64(0),
            ClienteId: leitor.GetInt32(1),
            ChaveAcesso: leitor.GetString(2),
            Nsu: leitor.GetInt64(3),
            TipoDocumento: Enum.Parse<TipoDocumentoDFe>(leitor.GetString(4)),
            Situacao: Enum.Parse<SituacaoNota>(leitor.GetString(5)),
            DataEmissao: SqliteTexto.LerDataOpcional(leitor, 6),
            Competencia: leitor.GetString(7),
            CaminhoArquivo: leitor.GetString(8),
            HashSha256: leitor.GetString(9),
            TamanhoBytes: leitor.GetInt64(10),
            BaixadaEm: SqliteTexto.LerData(leitor.GetString(11)),
            CnpjEmitente: SqliteTexto.LerTextoOpcional(leitor, 12),
            CnpjTomador: SqliteTexto.LerTextoOpcional(leitor, 13));
}

/// <summary>
/// Text conversions shared by the repositories: dates go to the database as round-trip ISO 8601
/// strings and come back through LerData.
/// </summary>
internal static class SqliteTexto
{
    /// <summary>
    /// RoundtripKind keeps the offset written by the "o" format, so a value saved by ParaColuna
    /// parses back to the same instant.
    /// </summary>
    public static DateTimeOffset LerData(string valor) =>
        DateTimeOffset.Parse(
            valor,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);

    public static DateTimeOffset? LerDataOpcional(DbDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? null : LerData(leitor.GetString(indice));

    public static string? LerTextoOpcional(DbDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? null : leitor.GetString(indice);

    /// <summary>
    /// DBNull.Value, not null, is what the provider needs to write SQL NULL; a null object would
    /// leave the parameter without a value.
    /// </summary>
    public static object ParaColuna(DateTimeOffset? valor) =>
        valor is null ? DBNull.Value : valor.Value.ToString("o");
}
