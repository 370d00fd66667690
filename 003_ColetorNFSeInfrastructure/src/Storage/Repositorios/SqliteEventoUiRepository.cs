/*
 * Appends UI event records to eventos_ui and lets readers page through them in insertion order.
 * RegistrarAsync writes one row with audit fields and returns its generated id.
 * ListarRecentesAsync takes the last id a reader has seen and returns the rows after it, so a
 * caller can poll repeatedly by passing back the highest id it received.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>Implementação SQLite do <see cref="IEventoUiRepository"/>, sobre <c>eventos_ui</c>.</summary>
public sealed class SqliteEventoUiRepository : IEventoUiRepository
{
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;

    public SqliteEventoUiRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    public async Task<long> RegistrarAsync(string tipo, string? clienteCnpj, string mensagem, string severidade, CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        var agora = Auditoria.FormatarData(_clock.UtcNow);
        var usuario = Auditoria.UsuarioAtual;

        await using var comando = conexao.CreateCommand();
        // One timestamp fills ocorrido_em, criado_em and atualizado_em alike. RETURNING id lets
        // the insert and the id lookup happen in a single round trip through ExecuteScalarAsync.
        comando.CommandText = """
            INSERT INTO eventos_ui (tipo, cliente_cnpj, mensagem, severidade, ocorrido_em, criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES ($tipo, $cnpj, $mensagem, $severidade, $agora, $usuario, $agora, $usuario, $agora)
            RETURNING id;
            """;
        comando.Parameters.AddWithValue("$tipo", tipo);
        // A null CNPJ is bound as DBNull, so the column stores NULL rather than an empty string.
        comando.Parameters.AddWithValue("$cnpj", clienteCnpj ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$mensagem", mensagem);
        comando.Parameters.AddWithValue("$severidade", severidade);
        comando.Parameters.AddWithValue("$agora", agora);
        comando.Parameters.AddWithValue("$usuario", usuario);

        var id = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(id);
    }

    public async Task<IReadOnlyList<EventoUi>> ListarRecentesAsync(long desdeId, int limite, CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = conexao.CreateCommand();
        // The id > $desdeId filter with ORDER BY id acts as a cursor. With desdeId 10 and limite
        // 3, the rows come back as ids 11, 12 and 13, and the next call passes 13. A desdeId of 0
        // starts from the first row when ids are positive, and a limite of 0 returns nothing.
        comando.CommandText = """
            SELECT id, tipo, cliente_cnpj, mensagem, severidade, ocorrido_em
            FROM eventos_ui WHERE id > $desdeId ORDER BY id LIMIT $limite;
            """;
        comando.Parameters.AddWithValue("$desdeId", desdeId);
        comando.Parameters.AddWithValue("$limite", limite);

        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var eventos = new List<EventoUi>();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            eventos.Add(new EventoUi(
                leitor.GetInt64(0),
                leitor.GetString(1),
                SqliteTexto.LerTextoOpcional(leitor, 2),
                leitor.GetString(3),
                leitor.GetString(4),
                SqliteTexto.LerData(leitor.GetString(5))));
        }

        return eventos;
    }
}
