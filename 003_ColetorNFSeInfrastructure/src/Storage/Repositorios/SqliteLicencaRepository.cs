/*
 * Keeps the app's license and session state in a single row of the licenca table, always with id
 * 1. ObterOuCriarAsync reads that row and creates it with a fresh device id if it is absent.
 * SalvarAsync and LimparSessaoAsync overwrite the row through the same upsert. Access and refresh
 * tokens go through IProtetorDeSegredo.Proteger on the way in and Revelar on the way out, so the
 * token columns hold whatever Proteger returns.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Data.Sqlite;

namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>
/// Implementação SQLite do <see cref="ILicencaRepository"/>, sobre a tabela <c>licenca</c>. Os tokens
/// passam pelo <see cref="IProtetorDeSegredo"/> ao gravar e ao ler.
/// </summary>
public sealed class SqliteLicencaRepository : ILicencaRepository
{
    /// <summary>
    /// Used only for reads. The order of these fourteen columns fixes the ordinals 0 to 13 in
    /// Mapear and MapearPlano.
    /// </summary>
    private const string Colunas = "device_id, email, conta_id, cnpj_escritorio, papel, access_token, "
        + "access_expira_em, refresh_token, ultimo_heartbeat_ok, device_revogado, assinatura, "
        + "plano_nome, plano_limite_de_clientes, plano_clientes_em_uso";

    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IClock _clock;
    private readonly IProtetorDeSegredo _protetor;

    public SqliteLicencaRepository(
        IDbConnectionFactory connectionFactory,
        IClock clock,
        IProtetorDeSegredo protetor)
    {
        _connectionFactory = connectionFactory;
        _clock = clock;
        _protetor = protetor;
    }

    /// <summary>
    /// The read and any needed write happen on the same connection. A newly created license is
    /// returned as built, not re-read from the table.
    /// </summary>
    public async Task<Licenca> ObterOuCriarAsync(CancellationToken ct = default)
    {
        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);

        var licenca = await LerAsync(conexao, ct).ConfigureAwait(false);
        if (licenca is not null)
        {
            return licenca;
        }

        // Primeira execução: nasce uma licença com identidade do aparelho, ainda sem sessão.
        var nova = new Licenca(
            DeviceId: Guid.NewGuid().ToString("N"),
            Email: null, ContaId: null, CnpjEscritorio: null, Papel: null,
            AccessToken: null, AccessExpiraEm: null, RefreshToken: null,
            UltimoHeartbeatOk: null, DeviceRevogado: false, Assinatura: null, Plano: null);
        // The new row is saved before returning, so later calls find it and keep the same
        // DeviceId. That id is a GUID in N format: 32 hex digits with no hyphens.
        await GravarAsync(conexao, nova, ct).ConfigureAwait(false);
        return nova;
    }

    public async Task SalvarAsync(Licenca licenca, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(licenca);

        await using var conexao = (SqliteConnection)await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await GravarAsync(conexao, licenca, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs in two steps on two connections. ObterOuCriarAsync fetches the row, or creates it on
    /// first use. SalvarAsync then rewrites it with every field cleared except DeviceId, which also
    /// resets DeviceRevogado to false.
    /// </summary>
    public async Task LimparSessaoAsync(CancellationToken ct = default)
    {
        // Preserva o device_id.
        var atual = await ObterOuCriarAsync(ct).ConfigureAwait(false);

        await SalvarAsync(new Licenca(
            DeviceId: atual.DeviceId,
            Email: null, ContaId: null, CnpjEscritorio: null, Papel: null,
            AccessToken: null, AccessExpiraEm: null, RefreshToken: null,
            UltimoHeartbeatOk: null, DeviceRevogado: false, Assinatura: null, Plano: null), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no row with id 1; otherwise maps the first row read.
    /// </summary>
    private async Task<Licenca?> LerAsync(SqliteConnection conexao, CancellationToken ct)
    {
        await using var comando = conexao.CreateCommand();
        comando.CommandText = $"SELECT {Colunas} FROM licenca WHERE id = 1;";

        await using var leitor = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await leitor.ReadAsync(ct).ConfigureAwait(false) ? Mapear(leitor) : null;
    }

    /// <summary>
    /// Writes the whole record. On conflict, every column except criado_por and criado_em is
    /// replaced, so fields left null in the Licenca are stored as NULL rather than kept from the
    /// previous row.
    /// </summary>
    private async Task GravarAsync(SqliteConnection conexao, Licenca licenca, CancellationToken ct)
    {
        var agora = Auditoria.FormatarData(_clock.UtcNow);
        var usuario = Auditoria.UsuarioAtual;

        await using var comando = conexao.CreateCommand();
        // UPSERT na linha única (id = 1). Tokens passam pelo protetor antes de ir ao banco.
        comando.CommandText = """
            INSERT INTO licenca (
                id, device_id, email, conta_id, cnpj_escritorio, papel, access_token,
                access_expira_em, refresh_token, ultimo_heartbeat_ok, device_revogado, assinatura,
                plano_nome, plano_limite_de_clientes, plano_clientes_em_uso,
                criado_por, criado_em, atualizado_por, atualizado_em)
            VALUES (
                1, $deviceId, $email, $contaId, $cnpjEscritorio, $papel, $accessToken,
                $accessExpiraEm, $refreshToken, $ultimoHeartbeatOk, $deviceRevogado, $assinatura,
                $planoNome, $planoLimite, $planoEmUso,
                $usuario, $agora, $usuario, $agora)
            ON CONFLICT(id) DO UPDATE SET
                device_id                = excluded.device_id,
                email                    = excluded.email,
                conta_id                 = excluded.conta_id,
                cnpj_escritorio          = excluded.cnpj_escritorio,
                papel                    = excluded.papel,
                access_token             = excluded.access_token,
                access_expira_em         = excluded.access_expira_em,
                refresh_token            = excluded.refresh_token,
                ultimo_heartbeat_ok      = excluded.ultimo_heartbeat_ok,
                device_revogado          = excluded.device_revogado,
                assinatura               = excluded.assinatura,
                plano_nome               = excluded.plano_nome,
                plano_limite_de_clientes = excluded.plano_limite_de_clientes,
                plano_clientes_em_uso    = excluded.plano_clientes_em_uso,
                atualizado_por           = excluded.atualizado_por,
                atualizado_em            = excluded.atualizado_em;
            """;
        comando.Parameters.AddWithValue("$deviceId", licenca.DeviceId);
        comando.Parameters.AddWithValue("$email", licenca.Email ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$contaId", licenca.ContaId ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$cnpjEscritorio", licenca.CnpjEscritorio ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$papel", licenca.Papel ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$accessToken", Proteger(licenca.AccessToken));
        comando.Parameters.AddWithValue("$accessExpiraEm", SqliteTexto.ParaColuna(licenca.AccessExpiraEm));
        comando.Parameters.AddWithValue("$refreshToken", Proteger(licenca.RefreshToken));
        comando.Parameters.AddWithValue("$ultimoHeartbeatOk", SqliteTexto.ParaColuna(licenca.UltimoHeartbeatOk));
        // DeviceRevogado is stored as 1 or 0, and Mapear turns any nonzero value back into true.
        comando.Parameters.AddWithValue("$deviceRevogado", licenca.DeviceRevogado ? 1 : 0);
        comando.Parameters.AddWithValue("$assinatura", licenca.Assinatura ?? (object)DBNull.Value);
        // With no Plano, all three plan columns become NULL, which MapearPlano reads back as no
        // plan.
        comando.Parameters.AddWithValue("$planoNome", licenca.Plano?.Nome ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$planoLimite", licenca.Plano?.LimiteDeClientes ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$planoEmUso", licenca.Plano?.ClientesEmUso ?? (object)DBNull.Value);
        comando.Parameters.AddWithValue("$usuario", usuario);
        comando.Parameters.AddWithValue("$agora", agora);

        await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null and empty tokens both become NULL without calling the protector, so an empty token is
    /// not kept as an empty string.
    /// </summary>
    private object Proteger(string? valor) =>
        string.IsNullOrEmpty(valor) ? DBNull.Value : _protetor.Proteger(valor);

    /// <summary>
    /// Ordinals 0 to 10 follow Colunas. ContaId is read as a 64-bit integer and stays null when the
    /// column is NULL. The plan fields at 11 to 13 are handled by MapearPlano.
    /// </summary>
    private Licenca Mapear(System.Data.Common.DbDataReader leitor) => new(
        DeviceId: leitor.GetString(0),
        Email: SqliteTexto.LerTextoOpcional(leitor, 1),
        ContaId: leitor.IsDBNull(2) ? null : leitor.GetInt64(2),
        CnpjEscritorio: SqliteTexto.LerTextoOpcional(leitor, 3),
        Papel: SqliteTexto.LerTextoOpcional(leitor, 4),
        AccessToken: _protetor.Revelar(SqliteTexto.LerTextoOpcional(leitor, 5)),
        AccessExpiraEm: SqliteTexto.LerDataOpcional(leitor, 6),
        RefreshToken: _protetor.Revelar(SqliteTexto.LerTextoOpcional(leitor, 7)),
        UltimoHeartbeatOk: SqliteTexto.LerDataOpcional(leitor, 8),
        DeviceRevogado: leitor.GetInt64(9) != 0,
        Assinatura: SqliteTexto.LerTextoOpcional(leitor, 10),
        Plano: MapearPlano(leitor));

    /// <summary>Sem <c>plano_nome</c> não há plano a reconstruir.</summary>
    private static PlanoDaConta? MapearPlano(System.Data.Common.DbDataReader leitor)
    {
        var nome = SqliteTexto.LerTextoOpcional(leitor, 11);
        if (nome is null)
        {
            return null;
        }

        // A NULL limit stays null, while a NULL in-use count becomes 0. Both are read as 64-bit
        // integers and narrowed to int. For example, plano_nome set, plano_limite_de_clientes NULL
        // and plano_clientes_em_uso 4 map to a plan with limit null and 4 clients in use.
        var limite = leitor.IsDBNull(12) ? (int?)null : (int)leitor.GetInt64(12);
        var emUso = leitor.IsDBNull(13) ? 0 : (int)leitor.GetInt64(13);

        return new PlanoDaConta(nome, limite, emUso);
    }
}
