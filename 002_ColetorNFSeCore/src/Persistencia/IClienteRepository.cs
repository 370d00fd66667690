namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Clients are keyed by CNPJ: both insert paths create the client on an unknown CNPJ and update it
/// otherwise, so the same CNPJ never yields a second id.
/// </summary>
public interface IClienteRepository
{
    /// <summary>Cria ou atualiza um cliente pelo CNPJ. Retorna o id.</summary>
    public Task<int> InserirOuAtualizarAsync(string cnpj, string razaoSocial, string apelido, long? servidorId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns null when the CNPJ is not registered.
    /// </summary>
    public Task<Cliente?> ObterPorCnpjAsync(string cnpj, CancellationToken ct = default);
    public Task<Cliente?> ObterPorIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Active clients only. Use ListarTodosAsync when paused or cancelled clients must also be
    /// shown.
    /// </summary>
    public Task<IReadOnlyList<Cliente>> ListarAtivosAsync(CancellationToken ct = default);

    /// <summary>Todos, ativos ou não — para a Central exibir cancelados do celular e pausados (Núcleo.md §1.4).</summary>
    public Task<IReadOnlyList<Cliente>> ListarTodosAsync(CancellationToken ct = default);

    /// <summary>
    /// Reconciliação de sincronia com o catálogo (Núcleo.md §1.4, Servidor.md §5.2): cria o cliente
    /// se o CNPJ não existe e atualiza apelido, servidor_id e ativo — ativo/inativo seguem o
    /// servidor. <paramref name="razaoSocial"/> nulo preserva a razão já persistida (o
    /// catálogo antigo trazia só apelido). Retorna o id.
    /// </summary>
    public Task<int> SincronizarDoCatalogoAsync(string cnpj, string? apelido, bool ativo, long? servidorId = null, CancellationToken ct = default);

    /// <summary>Inativa logo, sem esperar o próximo catálogo.</summary>
    public Task InativarAsync(int id, CancellationToken ct = default);
}
