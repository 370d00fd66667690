/*
 * Stores and reads certificate rows in the certificados table. Each public method opens its own
 * connection from the factory, runs one parameterized command and disposes both when done. Writes
 * stamp the operating-system user and the injected clock's UTC time through Auditoria, while the
 * certificate's own dates go through SqliteTexto. All reads share one column list that
 * MapearCertificado decodes by position, and status is kept as the enum member's name.
 */
using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>Repositório SQLite dos certificados cadastrados.</summary>
public sealed class SqliteCertificadoRepository : ICertificadoRepository
{
    /// <summary>
    /// The positions here are the indexes MapearCertificado reads, 0 to 10. A new column must be
    /// added at the same place in both.
    /// </summary>
    private const string ColunasCertificado =
        "SELECT id, thumbprint, cliente_id, titular_cnpj, subject, emissor, not_before, not_after, " +
        "store_location, status, ultima_verificacao";

    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;

    public SqliteCertificadoRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    public async Task InserirOuAtualizarAsync(CertInfo certificado, int clienteId, CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using DbCommand comando = conexao.CreateCommand();
        // An upsert keyed on thumbprint. A re-registered certificate overwrites its data and
        // atualizado_*, but keeps criado_por and criado_em from the first insert. store_location
        // and ultima_verificacao are never written here, so an update leaves their stored values
        // as they were.
        comando.CommandText =
            "INSERT INTO certificados (\r\n" +
            "    thumbprint, cliente_id, titular_cnpj, subject, emissor, not_before, not_after,\r\n" +
            "    status, criado_por, criado_em, atualizado_por, atualizado_em)\r\n" +
            "VALUES (\r\n" +
            "    $thumbprint, $clienteId, $titularCnpj, $subject, $emissor, $notBefore, $notAfter,\r\n" +
            "    $status, $usuario, $agora, $usuario, $agora)\r\n" +
            "ON CONFLICT(thumbprint) DO UPDATE SET\r\n" +
            "    cliente_id = excluded.cliente_id,\r\n" +
            "    titular_cnpj = excluded.titular_cnpj,\r\n" +
            "    subject = excluded.subject,\r\n" +
            "    emissor = excluded.emissor,\r\n" +
            "    not_before = excluded.not_before,\r\n" +
            "    not_after = excluded.not_after,\r\n" +
            "    status = excluded.status,\r\n" +
            "    atualizado_por = excluded.atualizado_por,\r\n" +
            "    atualizado_em = excluded.atualizado_em;";

        // Read once so that criado_em and atualizado_em hold the same instant on a first insert.
        string agora = Auditoria.FormatarData(_clock.UtcNow);
        string usuario = Auditoria.UsuarioAtual;

        comando.Parameters.Add(new SqliteParameter("$thumbprint", certificado.Thumbprint));
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));
        // A missing CNPJ is passed as DBNull.Value so that it is stored as SQL NULL.
        comando.Parameters.Add(new SqliteParameter("$titularCnpj", (object?)certificado.TitularCnpj ?? DBNull.Value));
        comando.Parameters.Add(new SqliteParameter("$subject", certificado.Subject));
        comando.Parameters.Add(new SqliteParameter("$emissor", certificado.Emissor));
        comando.Parameters.Add(new SqliteParameter("$notBefore", SqliteTexto.ParaColuna(certificado.NotBefore)));
        comando.Parameters.Add(new SqliteParameter("$notAfter", SqliteTexto.ParaColuna(certificado.NotAfter)));
        // Every insert or update here writes status Valido, replacing whatever status an earlier
        // check had recorded for that thumbprint.
        comando.Parameters.Add(new SqliteParameter("$status", nameof(CertStatus.Valido)));
        comando.Parameters.Add(new SqliteParameter("$usuario", usuario));
        comando.Parameters.Add(new SqliteParameter("$agora", agora));

        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<Certificado?> ObterPorThumbprintAsync(string thumbprint, CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using DbCommand comando = conexao.CreateCommand();
        comando.CommandText =
            ColunasCertificado + " FROM certificados WHERE thumbprint = $thumbprint;";
        comando.Parameters.Add(new SqliteParameter("$thumbprint", thumbprint));

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Yields null when no row matches. At most one row can match, since thumbprint is the
        // upsert's conflict target.
        return await leitor.ReadAsync(ct).ConfigureAwait(false) ? MapearCertificado(leitor) : null;
    }

    public async Task<IReadOnlyList<Certificado>> ListarPorClienteAsync(int clienteId, CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using DbCommand comando = conexao.CreateCommand();
        comando.CommandText =
            ColunasCertificado + " FROM certificados WHERE cliente_id = $clienteId ORDER BY id;";
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        List<Certificado> certificados = new();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            certificados.Add(MapearCertificado(leitor));
        }

        return certificados;
    }

    public async Task<IReadOnlyList<Certificado>> ListarTodosAsync(CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using DbCommand comando = conexao.CreateCommand();
        // The same read as ListarPorClienteAsync without the client filter, so it returns every
        // certificate of every client.
        comando.CommandText =
            ColunasCertificado + " FROM certificados ORDER BY id;";

        await using DbDataReader leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        List<Certificado> certificados = new();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            certificados.Add(MapearCertificado(leitor));
        }

        return certificados;
    }

    public async Task AtualizarStatusAsync(
        string thumbprint,
        CertStatus status,
        DateTimeOffset ultimaVerificacao,
        CancellationToken ct = default)
    {
        await using DbConnection conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        await using DbCommand comando = conexao.CreateCommand();
        // Touches only status, last check and the audit stamp. An unknown thumbprint updates no
        // row, and the method still completes without error.
        comando.CommandText =
            "UPDATE certificados\r\n" +
            "   SET status = $status,\r\n" +
            "       ultima_verificacao = $ultimaVerificacao,\r\n" +
            "       atualizado_por = $usuario,\r\n" +
            "       atualizado_em = $agora\r\n" +
            " WHERE thumbprint = $thumbprint;";

        // Stored as the enum name, the same text Enum.Parse reads back in MapearCertificado.
        // Renaming a CertStatus member makes existing rows unreadable.
        comando.Parameters.Add(new SqliteParameter("$status", status.ToString()));
        // The check time comes from the caller, while atualizado_em uses the clock, so the two can
        // differ.
        comando.Parameters.Add(new SqliteParameter("$ultimaVerificacao", SqliteTexto.ParaColuna(ultimaVerificacao)));
        comando.Parameters.Add(new SqliteParameter("$usuario", Auditoria.UsuarioAtual));
        comando.Parameters.Add(new SqliteParameter("$agora", Auditoria.FormatarData(_clock.UtcNow)));
        comando.Parameters.Add(new SqliteParameter("$thumbprint", thumbprint));

        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads by position in ColunasCertificado order. Optional columns 3 and 10 go through the
    /// helpers that accept NULL, and Enum.Parse throws if status holds text that is not a
    /// CertStatus name.
    /// </summary>
    private static Certificado MapearCertificado(DbDataReader leitor) => new(
        Id: leitor.GetInt32(0),
        Thumbprint: leitor.GetString(1),
        ClienteId: leitor.GetInt32(2),
        TitularCnpj: SqliteTexto.LerTextoOpcional(leitor, 3),
        Subject: leitor.GetString(4),
        Emissor: leitor.GetString(5),
        NotBefore: SqliteTexto.LerData(leitor.GetString(6)),
        NotAfter: SqliteTexto.LerData(leitor.GetString(7)),
        StoreLocation: leitor.GetString(8),
        Status: Enum.Parse<CertStatus>(leitor.GetString(9)),
        UltimaVerificacao: SqliteTexto.LerDataOpcional(leitor, 10));
}
