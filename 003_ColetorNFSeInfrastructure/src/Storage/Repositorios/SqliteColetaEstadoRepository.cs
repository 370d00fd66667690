/*
 * Persists each client's NSU collection state in SQLite and, in a single transaction, writes one
 * batch of downloaded notes and events while moving the last NSU forward. ObterAsync reads the
 * coleta_estado row, AtualizarAgendamentoAsync overwrites its scheduling fields, and
 * AvancarNsuComNotasAsync runs the private helpers in a fixed order on one shared connection,
 * transaction, user and timestamp. Note and event inserts skip rows whose key already exists, so
 * existing rows keep their values. When an update touches zero rows, it is treated as a missing
 * coleta_estado row or as an attempted NSU regression, and it throws.
 */
using System.Data.Common;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>
/// Implementação de <see cref="IColetaEstadoRepository"/> sobre <c>coleta_estado</c>
/// (invariante 1:1 com <c>clientes</c> — criada por
/// <c>SqliteClienteRepository.InserirOuAtualizarAsync</c>) + <c>notas</c> + <c>eventos</c>.
/// Ver interface e <c>Documentacao/dominios-e-responsabilidades.md</c> §"ColetorNFSe.Core/Persistencia/".
/// </summary>
public sealed class SqliteColetaEstadoRepository : IColetaEstadoRepository
{
    /// <summary>
    /// Each public call opens its own connection from this factory and disposes it before
    /// returning; no connection is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Source of the audit timestamp; AvancarNsuComNotasAsync reads it only once per batch.
    /// </summary>
    private readonly IClock _clock;

    public SqliteColetaEstadoRepository(IDbConnectionFactory connectionFactory, IClock clock)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
    }

    /// <summary>
    /// Returns null when the client has no coleta_estado row, instead of throwing as the update
    /// methods do; otherwise maps the single matching row.
    /// </summary>
    public async Task<ColetaEstado?> ObterAsync(int clienteId, CancellationToken ct = default)
    {
        await using var conexao = await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        // The column order here must match the ordinals read in MapearColetaEstado (cliente_id at
        // 0 through lease_expira_em at 7).
        comando.CommandText = """
            SELECT cliente_id, ult_nsu, estado, proxima_consulta_em, ultima_coleta_em,
                   ultimo_status_processamento, tentativas_erro, lease_expira_em
            FROM coleta_estado WHERE cliente_id = $clienteId;
            """;
        comando.Parameters.Add(new SqliteParameter("$clienteId", clienteId));
        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        // cliente_id selects at most one row, so only the first read is needed.
        if (!await leitor.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return MapearColetaEstado(leitor);
    }

    /// <summary>
    /// The order of steps matters: notes go in before events so that AplicarSituacaoDosEventosAsync
    /// can update notes from the same batch. Reconciliation runs after the event insert so it sees
    /// both earlier and current events. ult_nsu moves last, so the NSU only advances if every write
    /// before it succeeded.
    /// </summary>
    public async Task AvancarNsuComNotasAsync(
        int clienteId,
        long novoUltNsu,
        EstadoColeta novoEstado,
        IReadOnlyList<NotaParaPersistir> notas,
        IReadOnlyList<EventoParaPersistir> eventos,
        CancellationToken ct = default)
    {
        // The helpers take the concrete Sqlite types, so the factory must return a
        // SqliteConnection or this cast throws InvalidCastException.
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var transacao = (SqliteTransaction)await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Captured once so every note, event and state row written by this batch carries the
            // same criado_em/atualizado_em and user.
            var agora = Auditoria.FormatarData(_clock.UtcNow);
            var usuario = Auditoria.UsuarioAtual;

            await InserirNotasAsync(conexao, transacao, clienteId, notas, usuario, agora, ct).ConfigureAwait(false);
            await InserirEventosAsync(conexao, transacao, clienteId, eventos, usuario, agora, ct).ConfigureAwait(false);
            await AplicarSituacaoDosEventosAsync(conexao, transacao, clienteId, eventos, usuario, agora, ct).ConfigureAwait(false);
            await ReconciliarNotasComEventosAnterioresAsync(conexao, transacao, clienteId, notas, usuario, agora, ct).ConfigureAwait(false);
            await AvancarEstadoAsync(conexao, transacao, clienteId, novoUltNsu, novoEstado, usuario, agora, ct).ConfigureAwait(false);

            // Nothing becomes visible until here; an exception from any helper, including the NSU
            // regression check, skips the commit.
            await transacao.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Undoes the notes and events already written in this batch, then rethrows the
            // original exception to the caller.
            await transacao.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Unconditionally overwrites every scheduling field and never touches ult_nsu. It runs as a
    /// single statement without an explicit transaction, and null arguments end up as SQL NULL in
    /// the row.
    /// </summary>
    public async Task AtualizarAgendamentoAsync(
        int clienteId,
        EstadoColeta estado,
        DateTimeOffset? proximaConsultaEm,
        DateTimeOffset? leaseExpiraEm,
        int tentativasErro,
        string? ultimoStatusProcessamento,
        DateTimeOffset? ultimaColetaEm,
        CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexao.CreateCommand();
        comando.CommandText = """
            UPDATE coleta_estado
            SET estado = $estado,
                proxima_consulta_em = $proximaConsultaEm,
                lease_expira_em = $leaseExpiraEm,
                tentativas_erro = $tentativasErro,
                ultimo_status_processamento = $ultimoStatus,
                ultima_coleta_em = $ultimaColetaEm,
                atualizado_por = $usuario,
                atualizado_em = $agora
            WHERE cliente_id = $clienteId;
            """;
        // The enum is stored by member name and read back with Enum.Parse in MapearColetaEstado,
        // so renaming a member makes existing rows unreadable.
        comando.Parameters.AddWithValue("$estado", estado.ToString());
        comando.Parameters.AddWithValue("$proximaConsultaEm", SqliteTexto.ParaColuna(proximaConsultaEm));
        comando.Parameters.AddWithValue("$leaseExpiraEm", SqliteTexto.ParaColuna(leaseExpiraEm));
        comando.Parameters.AddWithValue("$tentativasErro", tentativasErro);
        // The cast to object lets the null-coalescing operator yield DBNull, so a null status is
        // written as SQL NULL.
        comando.Parameters.AddWithValue("$ultimoStatus", (object?)ultimoStatusProcessamento ?? DBNull.Value);
        comando.Parameters.AddWithValue("$ultimaColetaEm", SqliteTexto.ParaColuna(ultimaColetaEm));
        comando.Parameters.AddWithValue("$usuario", Auditoria.UsuarioAtual);
        comando.Parameters.AddWithValue("$agora", Auditoria.FormatarData(_clock.UtcNow));
        comando.Parameters.AddWithValue("$clienteId", clienteId);

        var linhasAfetadas = await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Zero affected rows means no coleta_estado row exists for this client, because the WHERE
        // clause filters only by cliente_id.
        if (linhasAfetadas == 0)
        {
            throw new PersistenciaException(
                $"Cliente {clienteId} não tem coleta_estado — invariante 1:1 violado " +
                "(deveria ter sido criado por IClienteRepository.InserirOuAtualizarAsync).");
        }
    }

    // ---------------------------------------------------------------------- helpers privados

    private static async Task InserirNotasAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        IReadOnlyList<NotaParaPersistir> notas,
        string usuario,
        string agora,
        CancellationToken ct)
    {
        // An empty batch creates no command at all.
        if (notas.Count == 0)
        {
            return;
        }

        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        // Depends on a unique key over (cliente_id, chave_acesso): when a note is already stored,
        // it is left exactly as it was, including its situacao, and nothing is overwritten from
        // the new data.
        comando.CommandText = """
            INSERT INTO notas (
                cliente_id, chave_acesso, nsu, tipo_documento, situacao, data_emissao, competencia,
                caminho_arquivo, hash_sha256, tamanho_bytes, baixada_em, cnpj_emitente, cnpj_tomador,
                criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES (
                $clienteId, $chaveAcesso, $nsu, $tipoDocumento, $situacao, $dataEmissao, $competencia,
                $caminhoArquivo, $hashSha256, $tamanhoBytes, $baixadaEm, $cnpjEmitente, $cnpjTomador,
                $usuario, $agora, $usuario, $agora)
            ON CONFLICT (cliente_id, chave_acesso) DO NOTHING;
            """;

        // The parameters are created once and reused for every row; the loop only changes their
        // values before each execution.
        var pClienteId = comando.Parameters.Add("$clienteId", SqliteType.Integer);
        var pChaveAcesso = comando.Parameters.Add("$chaveAcesso", SqliteType.Text);
        var pNsu = comando.Parameters.Add("$nsu", SqliteType.Integer);
        var pTipoDocumento = comando.Parameters.Add("$tipoDocumento", SqliteType.Text);
        var pSituacao = comando.Parameters.Add("$situacao", SqliteType.Text);
        var pDataEmissao = comando.Parameters.Add("$dataEmissao", SqliteType.Text);
        var pCompetencia = comando.Parameters.Add("$competencia", SqliteType.Text);
        var pCaminhoArquivo = comando.Parameters.Add("$caminhoArquivo", SqliteType.Text);
        var pHashSha256 = comando.Parameters.Add("$hashSha256", SqliteType.Text);
        var pTamanhoBytes = comando.Parameters.Add("$tamanhoBytes", SqliteType.Integer);
        var pBaixadaEm = comando.Parameters.Add("$baixadaEm", SqliteType.Text);
        var pCnpjEmitente = comando.Parameters.Add("$cnpjEmitente", SqliteType.Text);
        var pCnpjTomador = comando.Parameters.Add("$cnpjTomador", SqliteType.Text);
        var pUsuario = comando.Parameters.Add("$usuario", SqliteType.Text);
        var pAgora = comando.Parameters.Add("$agora", SqliteType.Text);

        // These values are the same for the whole batch, so they are set outside the loop.
        pClienteId.Value = clienteId;
        pUsuario.Value = usuario;
        pAgora.Value = agora;

        foreach (var nota in notas)
        {
            pChaveAcesso.Value = nota.ChaveAcesso;
            pNsu.Value = nota.Nsu;
            pTipoDocumento.Value = nota.TipoDocumento.ToString();
            pSituacao.Value = nota.Situacao.ToString();
            pDataEmissao.Value = SqliteTexto.ParaColuna(nota.DataEmissao);
            pCompetencia.Value = nota.Competencia;
            pCaminhoArquivo.Value = nota.CaminhoArquivo;
            pHashSha256.Value = nota.HashSha256;
            pTamanhoBytes.Value = nota.TamanhoBytes;
            pBaixadaEm.Value = SqliteTexto.ParaColuna(nota.BaixadaEm);
            // Optional CNPJs are stored as SQL NULL through DBNull.
            pCnpjEmitente.Value = (object?)nota.CnpjEmitente ?? DBNull.Value;
            pCnpjTomador.Value = (object?)nota.CnpjTomador ?? DBNull.Value;

            // One statement runs per note, all inside the caller's transaction, so a failure on
            // any note rolls back the whole batch.
            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    private static async Task InserirEventosAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        IReadOnlyList<EventoParaPersistir> eventos,
        string usuario,
        string agora,
        CancellationToken ct)
    {
        if (eventos.Count == 0)
        {
            return;
        }

        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        // An event is identified by (cliente_id, chave_nfse_referenciada, tipo_evento, num_seq); a
        // repeated combination is skipped without any error.
        comando.CommandText = """
            INSERT INTO eventos (
                cliente_id, chave_nfse_referenciada, tipo_evento, num_seq, nsu,
                caminho_arquivo, hash_sha256, baixada_em,
                criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES (
                $clienteId, $chave, $tipoEvento, $numSeq, $nsu,
                $caminhoArquivo, $hashSha256, $baixadaEm,
                $usuario, $agora, $usuario, $agora)
            ON CONFLICT (cliente_id, chave_nfse_referenciada, tipo_evento, num_seq) DO NOTHING;
            """;

        // The same reuse pattern as InserirNotasAsync: parameters are bound once, and only the
        // values change per event.
        var pClienteId = comando.Parameters.Add("$clienteId", SqliteType.Integer);
        var pChave = comando.Parameters.Add("$chave", SqliteType.Text);
        var pTipoEvento = comando.Parameters.Add("$tipoEvento", SqliteType.Text);
        var pNumSeq = comando.Parameters.Add("$numSeq", SqliteType.Integer);
        var pNsu = comando.Parameters.Add("$nsu", SqliteType.Integer);
        var pCaminhoArquivo = comando.Parameters.Add("$caminhoArquivo", SqliteType.Text);
        var pHashSha256 = comando.Parameters.Add("$hashSha256", SqliteType.Text);
        var pBaixadaEm = comando.Parameters.Add("$baixadaEm", SqliteType.Text);
        var pUsuario = comando.Parameters.Add("$usuario", SqliteType.Text);
        var pAgora = comando.Parameters.Add("$agora", SqliteType.Text);

        pClienteId.Value = clienteId;
        pUsuario.Value = usuario;
        pAgora.Value = agora;

        foreach (var evento in eventos)
        {
            pChave.Value = evento.ChaveNfseReferenciada;
            pTipoEvento.Value = evento.TipoEvento;
            pNumSeq.Value = evento.NumSeq;
            pNsu.Value = evento.Nsu;
            pCaminhoArquivo.Value = evento.CaminhoArquivo;
            pHashSha256.Value = evento.HashSha256;
            pBaixadaEm.Value = SqliteTexto.ParaColuna(evento.BaixadaEm);

            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies each event's resulting situation onto the note it references, regardless of the
    /// note's current situacao. When the note does not exist yet, the UPDATE matches nothing and is
    /// silently skipped; ReconciliarNotasComEventosAnterioresAsync covers that case once the note
    /// arrives. Events run in list order, so if two events for one key both carry a situation, the
    /// later one in the list wins.
    /// </summary>
    private static async Task AplicarSituacaoDosEventosAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        IReadOnlyList<EventoParaPersistir> eventos,
        string usuario,
        string agora,
        CancellationToken ct)
    {
        // Events without SituacaoResultante do not change any note; they are still stored by
        // InserirEventosAsync.
        var aplicaveis = eventos.Where(evento => evento.SituacaoResultante is not null).ToList();
        if (aplicaveis.Count == 0)
        {
            return;
        }

        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        comando.CommandText = """
            UPDATE notas
            SET situacao = $situacao, atualizado_por = $usuario, atualizado_em = $agora
            WHERE cliente_id = $clienteId AND chave_acesso = $chave;
            """;

        var pClienteId = comando.Parameters.Add("$clienteId", SqliteType.Integer);
        var pSituacao = comando.Parameters.Add("$situacao", SqliteType.Text);
        var pChave = comando.Parameters.Add("$chave", SqliteType.Text);
        var pUsuario = comando.Parameters.Add("$usuario", SqliteType.Text);
        var pAgora = comando.Parameters.Add("$agora", SqliteType.Text);

        pClienteId.Value = clienteId;
        pUsuario.Value = usuario;
        pAgora.Value = agora;

        foreach (var evento in aplicaveis)
        {
            // The null-forgiving operator is sound here because the filter above kept only events
            // that have a value.
            pSituacao.Value = evento.SituacaoResultante!.Value.ToString();
            pChave.Value = evento.ChaveNfseReferenciada;

            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    private static async Task ReconciliarNotasComEventosAnterioresAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        IReadOnlyList<NotaParaPersistir> notas,
        string usuario,
        string agora,
        CancellationToken ct)
    {
        // Como eventos referenciam notas por chave sem FK, um lote pode trazer primeiro
        // um evento (Cancelamento) antes de a NFSe alvo ser persistida. Aplicar a situação
        // do evento só no momento do seu INSERT deixaria a nota em "Ativa" para sempre se o
        // NSU da NFSe for maior. Esta reconciliação corrige esse caso aplicando o evento de
        // maior num_seq e só altera notas ainda "Ativa".
        if (notas.Count == 0)
        {
            return;
        }

        // The SET subquery picks the cancelling event with the highest num_seq. For example,
        // Cancelamento with num_seq 1 and CancelamentoPorSubstituicao with num_seq 2 yield
        // 'Substituida'. The EXISTS guard ensures the subquery always finds a row, so situacao is
        // never set to NULL, and the 'Ativa' filter leaves notes already cancelled or substituted
        // untouched.
        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        comando.CommandText = """
            UPDATE notas
            SET situacao = (
                    SELECT CASE e.tipo_evento
                        WHEN 'CancelamentoPorSubstituicao' THEN 'Substituida'
                        ELSE 'Cancelada'
                    END
                    FROM eventos e
                    WHERE e.chave_nfse_referenciada = notas.chave_acesso
                      AND e.cliente_id = notas.cliente_id
                      AND e.tipo_evento IN ('Cancelamento', 'CancelamentoPorOficio', 'CancelamentoPorSubstituicao')
                    ORDER BY e.num_seq DESC
                    LIMIT 1),
                atualizado_por = $usuario,
                atualizado_em = $agora
            WHERE cliente_id = $clienteId
              AND chave_acesso = $chave
              AND situacao = 'Ativa'
              AND EXISTS (
                    SELECT 1 FROM eventos e
                    WHERE e.chave_nfse_referenciada = notas.chave_acesso
                      AND e.cliente_id = notas.cliente_id
                      AND e.tipo_evento IN ('Cancelamento', 'CancelamentoPorOficio', 'CancelamentoPorSubstituicao'));
            """;

        var pClienteId = comando.Parameters.Add("$clienteId", SqliteType.Integer);
        var pChave = comando.Parameters.Add("$chave", SqliteType.Text);
        var pUsuario = comando.Parameters.Add("$usuario", SqliteType.Text);
        var pAgora = comando.Parameters.Add("$agora", SqliteType.Text);

        pClienteId.Value = clienteId;
        pUsuario.Value = usuario;
        pAgora.Value = agora;

        // Runs for every note in the batch, including notes whose insert was skipped as
        // duplicates; those change only if they are still 'Ativa' and a cancelling event exists.
        foreach (var nota in notas)
        {
            pChave.Value = nota.ChaveAcesso;
            await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The ult_nsu &lt;= $ultNsu condition keeps the NSU from going backwards. Equal values are
    /// accepted, so the same NSU can be written again: with 100 stored, 100 or 150 updates the row,
    /// while 90 matches nothing.
    /// </summary>
    private static async Task AvancarEstadoAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        long novoUltNsu,
        EstadoColeta novoEstado,
        string usuario,
        string agora,
        CancellationToken ct)
    {
        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        comando.CommandText = """
            UPDATE coleta_estado
            SET ult_nsu = $ultNsu, estado = $estado, atualizado_por = $usuario, atualizado_em = $agora
            WHERE cliente_id = $clienteId AND ult_nsu <= $ultNsu;
            """;

        comando.Parameters.AddWithValue("$ultNsu", novoUltNsu);
        comando.Parameters.AddWithValue("$estado", novoEstado.ToString());
        comando.Parameters.AddWithValue("$usuario", usuario);
        comando.Parameters.AddWithValue("$agora", agora);
        comando.Parameters.AddWithValue("$clienteId", clienteId);

        var linhasAfetadas = await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (linhasAfetadas > 0)
        {
            return;
        }

        // 0 linhas: ou clienteId não existe em coleta_estado, ou novoUltNsu regrediu vs ult_nsu.
        // Distinguir os dois casos num diagnóstico inequívoco exige ler o ult_nsu atual.
        var ultNsuAtual = await LerUltNsuAsync(conexao, transacao, clienteId, ct).ConfigureAwait(false);
        // A null result means the row was not found, or its ult_nsu is NULL. In both cases the
        // exception propagates to AvancarNsuComNotasAsync, which rolls back the batch.
        if (ultNsuAtual is null)
        {
            throw new PersistenciaException(
                $"Cliente {clienteId} não tem coleta_estado — invariante 1:1 violado " +
                "(deveria ter sido criado por IClienteRepository.InserirOuAtualizarAsync).");
        }

        // The row exists, so the zero-row update came from novoUltNsu being lower than the stored
        // value.
        throw new PersistenciaException(
            $"Cliente {clienteId}: novoUltNsu={novoUltNsu} é menor que o ult_nsu já persistido " +
            $"({ultNsuAtual}) — NSU nunca pode regredir (prime directive #2).");
    }

    /// <summary>
    /// Reads inside the same transaction so it sees the row as this batch sees it; returns null for
    /// both a missing row and a NULL column.
    /// </summary>
    private static async Task<long?> LerUltNsuAsync(
        SqliteConnection conexao,
        SqliteTransaction transacao,
        int clienteId,
        CancellationToken ct)
    {
        await using var comando = conexao.CreateCommand();
        comando.Transaction = transacao;
        comando.CommandText = "SELECT ult_nsu FROM coleta_estado WHERE cliente_id = $clienteId;";
        comando.Parameters.AddWithValue("$clienteId", clienteId);

        var resultado = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Convert.ToInt64 accepts whichever integral type the provider returns for the column.
        return resultado is null or DBNull ? null : Convert.ToInt64(resultado);
    }

    /// <summary>
    /// The ordinals follow the SELECT in ObterAsync. GetInt32 and GetInt64 assume cliente_id,
    /// ult_nsu and tentativas_erro are never NULL, and Enum.Parse throws if estado holds a name
    /// that EstadoColeta does not define.
    /// </summary>
    private static ColetaEstado MapearColetaEstado(DbDataReader leitor) =>
        new(
            ClienteId: leitor.GetInt32(0),
            UltNsu: leitor.GetInt64(1),
            Estado: Enum.Parse<EstadoColeta>(leitor.GetString(2)),
            ProximaConsultaEm: SqliteTexto.LerDataOpcional(leitor, 3),
            UltimaColetaEm: SqliteTexto.LerDataOpcional(leitor, 4),
            UltimoStatusProcessamento: SqliteTexto.LerTextoOpcional(leitor, 5),
            TentativasErro: leitor.GetInt32(6),
            LeaseExpiraEm: SqliteTexto.LerDataOpcional(leitor, 7));
}
