/*
 * Reads and writes client records in an SQLite database, opening and disposing a fresh connection
 * on every call. The two write paths, one for a local registration and one that mirrors the server
 * catalogue, share a three-step transaction. First they upsert the clientes row keyed by cnpj,
 * then read back its integer id, then add a coleta_estado row at ult_nsu 0 in the Drenando state
 * unless one already exists. All reads select the same six columns and hand each row to one
 * positional mapper. Audit columns take the user from Auditoria and the time from the injected
 * clock.
 */
using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

public sealed class SqliteClienteRepository : IClienteRepository
{
    /// <summary>
    /// Every method gets its own connection from this factory, and nothing is kept open between
    /// calls.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Every criado_em, atualizado_em value written here comes from this clock rather than from the
    /// system time.
    /// </summary>
    private readonly IClock _clock;

    public SqliteClienteRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    // Upsert do cliente e criação do estado inicial de coleta (ult_nsu=0) na
    // mesma transação, para que nunca exista um cliente sem coleta_estado.
    public async Task<int> InserirOuAtualizarAsync(string cnpj, string razaoSocial, string? apelido, long? servidorId = null, CancellationToken ct = default)
    {
        // The casts assume the factory hands back a Microsoft.Data.Sqlite connection; any other
        // provider fails here with an InvalidCastException.
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var transacao = (SqliteTransaction)await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // The timestamp and user are taken once, so both statements write identical audit
            // values, and a fresh row gets criado_em equal to atualizado_em.
            var agora = Auditoria.FormatarData(_clock.UtcNow);
            var usuario = Auditoria.UsuarioAtual;

            await using (var upsert = conexao.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
                // transaction unless the command is given that transaction, so each command below
                // sets it.
                upsert.Transaction = transacao;
                // COALESCE mantém o vínculo: um servidor_id nulo não destrói
                // um que já existe.
                upsert.CommandText = """
                    INSERT INTO clientes (cnpj, razao_social, apelido, ativo, servidor_id, criado_por, criado_em, atualizado_por, atualizado_em)
                    VALUES ($cnpj, $razaoSocial, $apelido, 1, $servidorId, $usuario, $agora, $usuario, $agora)
                    ON CONFLICT(cnpj) DO UPDATE SET
                        razao_social = excluded.razao_social,
                        apelido = excluded.apelido,
                        -- COALESCE, nao atribuicao direta: um cadastro sem id (ou feito com a
                        -- cobranca desligada) nao pode APAGAR o id que a sincronizacao ja trouxe.
                        servidor_id = COALESCE(excluded.servidor_id, clientes.servidor_id),
                        atualizado_por = excluded.atualizado_por,
                        atualizado_em = excluded.atualizado_em;
                    """;
                // On conflict only razao_social, apelido, servidor_id and the audit pair change;
                // ativo is set to 1 only on first insert, so re-registering an inactivated client
                // leaves it inactive.
                upsert.Parameters.AddWithValue("$cnpj", cnpj);
                upsert.Parameters.AddWithValue("$razaoSocial", razaoSocial ?? (object)DBNull.Value);
                // A null apelido is sent as DBNull and, on conflict, overwrites a stored apelido
                // with NULL.
                upsert.Parameters.AddWithValue("$apelido", apelido ?? (object)DBNull.Value);
                upsert.Parameters.AddWithValue("$servidorId", (object?)servidorId ?? DBNull.Value);
                upsert.Parameters.AddWithValue("$usuario", usuario);
                upsert.Parameters.AddWithValue("$agora", agora);
                await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The id is looked up by cnpj in the same transaction, which works whether the upsert
            // inserted a row or updated one.
            int clienteId;
            await using (var consulta = conexao.CreateCommand())
            {
                consulta.Transaction = transacao;
                consulta.CommandText = "SELECT id FROM clientes WHERE cnpj = $cnpj;";
                consulta.Parameters.AddWithValue("$cnpj", cnpj);
                // The rowid arrives as a 64-bit integer; Convert.ToInt32 throws OverflowException
                // for ids beyond the int range.
                clienteId = Convert.ToInt32(await consulta.ExecuteScalarAsync(ct).ConfigureAwait(false));
            }

            await using (var estado = conexao.CreateCommand())
            {
                estado.Transaction = transacao;
                // DO NOTHING keeps an existing row untouched, so registering a client again never
                // resets its ult_nsu; for example, ult_nsu 1500 stays 1500.
                estado.CommandText = """
                    INSERT INTO coleta_estado (cliente_id, ult_nsu, estado, tentativas_erro, criado_por, criado_em, atualizado_por, atualizado_em)
                    VALUES ($clienteId, 0, $estado, 0, $usuario, $agora, $usuario, $agora)
                    ON CONFLICT(cliente_id) DO NOTHING;
                    """;
                estado.Parameters.AddWithValue("$clienteId", clienteId);
                // The state is stored as the enum member's name text, not as its numeric value.
                estado.Parameters.AddWithValue("$estado", nameof(EstadoColeta.Drenando));
                estado.Parameters.AddWithValue("$usuario", usuario);
                estado.Parameters.AddWithValue("$agora", agora);
                await estado.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The id is returned only after the commit, so a caller never sees an id whose
            // coleta_estado row was not persisted.
            await transacao.CommitAsync(ct).ConfigureAwait(false);
            return clienteId;
        }
        catch
        {
            // Any failure in the three steps rolls back the upsert too; the bare throw keeps the
            // original exception and stack trace.
            await transacao.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row has exactly this cnpj text; no formatting or normalization is
    /// applied before matching.
    /// </summary>
    public async Task<Cliente?> ObterPorCnpjAsync(string cnpj, CancellationToken ct = default)
    {
        // Connection, command and reader are disposed in reverse order when the method ends, after
        // the row has been mapped.
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT id, cnpj, razao_social, apelido, ativo, servidor_id FROM clientes WHERE cnpj = $cnpj;";
        comando.Parameters.Add(new SqliteParameter("$cnpj", cnpj));
        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await leitor.ReadAsync(ct).ConfigureAwait(false) ? MapearCliente(leitor) : null;
    }

    public async Task<Cliente?> ObterPorIdAsync(int id, CancellationToken ct = default)
    {
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT id, cnpj, razao_social, apelido, ativo, servidor_id FROM clientes WHERE id = $id;";
        comando.Parameters.Add(new SqliteParameter("$id", id));
        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await leitor.ReadAsync(ct).ConfigureAwait(false) ? MapearCliente(leitor) : null;
    }

    /// <summary>
    /// Ordering by id gives callers a stable order; an empty table yields an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<Cliente>> ListarAtivosAsync(CancellationToken ct = default)
    {
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT id, cnpj, razao_social, apelido, ativo, servidor_id FROM clientes WHERE ativo = 1 ORDER BY id;";
        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var clientes = new List<Cliente>();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            clientes.Add(MapearCliente(leitor));
        }
        return clientes;
    }

    // Diferente do ListarAtivosAsync, lista TODOS os clientes - inclusive os
    // inativados.
    public async Task<IReadOnlyList<Cliente>> ListarTodosAsync(CancellationToken ct = default)
    {
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT id, cnpj, razao_social, apelido, ativo, servidor_id FROM clientes ORDER BY id;";
        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var clientes = new List<Cliente>();
        while (await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            clientes.Add(MapearCliente(leitor));
        }
        return clientes;
    }

    // Espelha o catalogo do servidor na tabela local. Diferente de
    // InserirOuAtualizarAsync, este atualiza tambem `ativo`, porque e um
    // atributo que VEIO de fora e precisa refletir a fonte da verdade.
    // Ignorar o `ativo` faria um cliente desativado no servidor continuar
    // sendo coletado aqui.
    public async Task<int> SincronizarDoCatalogoAsync(string cnpj, string? apelido, bool ativo, long? servidorId = null, CancellationToken ct = default)
    {
        // Same three-step transaction as InserirOuAtualizarAsync, with different conflict rules in
        // the upsert below.
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var transacao = (SqliteTransaction)await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var agora = Auditoria.FormatarData(_clock.UtcNow);
            var usuario = Auditoria.UsuarioAtual;

            await using (var upsert = conexao.CreateCommand())
            {
                upsert.Transaction = transacao;
                // razao_social is inserted as NULL and left out of the update, so a razão social
                // set by local registration survives every sync. ativo is overwritten in both
                // directions, so a client reactivated on the server becomes active here again.
                upsert.CommandText = """
                    INSERT INTO clientes (cnpj, razao_social, apelido, ativo, servidor_id, criado_por, criado_em, atualizado_por, atualizado_em)
                    VALUES ($cnpj, NULL, $apelido, $ativo, $servidorId, $usuario, $agora, $usuario, $agora)
                    ON CONFLICT(cnpj) DO UPDATE SET
                        apelido = excluded.apelido,
                        ativo = excluded.ativo,
                        -- COALESCE e nao atribuicao direta: uma sincronizacao que chegue sem o id
                        -- (chamador antigo) nao pode APAGAR o id que ja tinhamos, senao a remocao
                        -- voltaria a nao ter como enderecar o cliente.
                        servidor_id = COALESCE(excluded.servidor_id, clientes.servidor_id),
                        atualizado_por = excluded.atualizado_por,
                        atualizado_em = excluded.atualizado_em;
                    """;
                upsert.Parameters.AddWithValue("$cnpj", cnpj);
                upsert.Parameters.AddWithValue("$apelido", apelido ?? (object)DBNull.Value);
                // The bool is stored as the integer 1 or 0; MapearCliente reads it back with any
                // nonzero value meaning active.
                upsert.Parameters.AddWithValue("$ativo", ativo ? 1 : 0);
                upsert.Parameters.AddWithValue("$servidorId", (object?)servidorId ?? DBNull.Value);
                upsert.Parameters.AddWithValue("$usuario", usuario);
                upsert.Parameters.AddWithValue("$agora", agora);
                await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            int clienteId;
            await using (var consulta = conexao.CreateCommand())
            {
                consulta.Transaction = transacao;
                consulta.CommandText = "SELECT id FROM clientes WHERE cnpj = $cnpj;";
                consulta.Parameters.AddWithValue("$cnpj", cnpj);
                clienteId = Convert.ToInt32(await consulta.ExecuteScalarAsync(ct).ConfigureAwait(false));
            }

            // A catalogue entry that arrives inactive still gets its coleta_estado row, so every
            // clientes row written here has one.
            await using (var estado = conexao.CreateCommand())
            {
                estado.Transaction = transacao;
                estado.CommandText = """
                    INSERT INTO coleta_estado (cliente_id, ult_nsu, estado, tentativas_erro, criado_por, criado_em, atualizado_por, atualizado_em)
                    VALUES ($clienteId, 0, $estado, 0, $usuario, $agora, $usuario, $agora)
                    ON CONFLICT(cliente_id) DO NOTHING;
                    """;
                estado.Parameters.AddWithValue("$clienteId", clienteId);
                estado.Parameters.AddWithValue("$estado", nameof(EstadoColeta.Drenando));
                estado.Parameters.AddWithValue("$usuario", usuario);
                estado.Parameters.AddWithValue("$agora", agora);
                await estado.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await transacao.CommitAsync(ct).ConfigureAwait(false);
            return clienteId;
        }
        catch
        {
            await transacao.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Soft delete: only the ativo flag and the audit pair change, and the coleta_estado row keeps
    /// its ult_nsu. An unknown id updates nothing and raises no error. Within this class, only
    /// SincronizarDoCatalogoAsync sets ativo back to 1 on an existing row.
    /// </summary>
    public async Task InativarAsync(int id, CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        // A single UPDATE statement, so no explicit transaction is opened.
        comando.CommandText = """
            UPDATE clientes
               SET ativo = 0, atualizado_por = $usuario, atualizado_em = $agora
             WHERE id = $id;
            """;
        comando.Parameters.AddWithValue("$id", id);
        comando.Parameters.AddWithValue("$usuario", Auditoria.UsuarioAtual);
        comando.Parameters.AddWithValue("$agora", Auditoria.FormatarData(_clock.UtcNow));
        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // Mapeia por posicao: todas as consultas acima selecionam
    // id, cnpj, razao_social, apelido, ativo, servidor_id nesta ordem.
    private static Cliente MapearCliente(DbDataReader leitor)
    {
        // Column indexes 0 to 5 follow the select order; adding or reordering a column in any
        // query must be matched here.
        var id = leitor.GetInt32(0);
        var cnpj = leitor.GetString(1);
        // razao_social can be NULL, for example for clients created by SincronizarDoCatalogoAsync.
        var razaoSocial = leitor.IsDBNull(2) ? null : leitor.GetString(2);
        var apelido = leitor.IsDBNull(3) ? null : leitor.GetString(3);
        // SQLite integers are 64-bit, so ativo is read as Int64; a stored 0 maps to false and any
        // other value to true.
        var ativo = leitor.GetInt64(4) != 0;
        long? servidorId = leitor.IsDBNull(5)
            ? null
            : leitor.GetInt64(5);
        return new Cliente(id, cnpj, razaoSocial, apelido, ativo, servidorId);
    }
}
