/*
 * Reads rows from the eventos table for one client: either all of them ordered by nsu, or those
 * that reference one NFS-e key ordered by num_seq. Both public methods build their SQL from the
 * shared column list and pass it to one query helper. That helper opens a connection, binds the
 * parameters, and maps each row into an Evento by column position.
 */
using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>Leitor SQLite de eventos (§15.0.3) — apenas leitura aqui.</summary>
public sealed class SqliteEventoRepository : IEventoRepository
{
    /// <summary>
    /// The column order here fixes the ordinals used in MapearEvento, so reordering or inserting a
    /// column means updating every index there.
    /// </summary>
    private const string ColunasEvento =
        "SELECT id, cliente_id, chave_nfse_referenciada, tipo_evento, num_seq, nsu, caminho_arquivo, hash_sha256, baixada_em";

    private readonly IDbConnectionFactory _connectionFactory;

    public SqliteEventoRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public Task<IReadOnlyList<Evento>> ListarPorClienteAsync(int clienteId, CancellationToken ct = default) =>
        ConsultarAsync($"{ColunasEvento} FROM eventos WHERE cliente_id = $clienteId ORDER BY nsu;", ct,
            new SqliteParameter("$clienteId", clienteId));

    public Task<IReadOnlyList<Evento>> ListarPorChaveNfseAsync(int clienteId, string chaveNfse, CancellationToken ct = default) =>
        ConsultarAsync($"{ColunasEvento} FROM eventos WHERE cliente_id = $clienteId AND chave_nfse_referenciada = $chaveNfse ORDER BY num_seq;", ct,
            new SqliteParameter("$clienteId", clienteId),
            new SqliteParameter("$chaveNfse", chaveNfse));

    /// <summary>
    /// Opens its own connection per call and disposes it, the command and the reader on return. An
    /// empty result yields an empty list, not null.
    /// </summary>
    private async Task<IReadOnlyList<Evento>> ConsultarAsync(string sql, CancellationToken ct, params SqliteParameter[] parametros)
    {
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        comando.Parameters.AddRange(parametros);

        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var eventos = new List<Evento>();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            eventos.Add(MapearEvento(leitor));
        }

        return eventos;
    }

    /// <summary>
    /// Every column is read with a non-nullable getter, so each one is expected to be non-NULL.
    /// baixada_em is stored as text and parsed by SqliteTexto.LerData.
    /// </summary>
    private static Evento MapearEvento(DbDataReader leitor) => new(
        Id: leitor.GetInt64(0),
        ClienteId: leitor.GetInt32(1),
        ChaveNfseReferenciada: leitor.GetString(2),
        TipoEvento: leitor.GetString(3),
        NumSeq: leitor.GetInt32(4),
        Nsu: leitor.GetInt64(5),
        CaminhoArquivo: leitor.GetString(6),
        HashSha256: leitor.GetString(7),
        BaixadaEm: SqliteTexto.LerData(leitor.GetString(8)));
}
