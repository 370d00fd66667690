namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Single local license record: reads never return null, because a missing row is created with a
/// client limit of zero.
/// </summary>
public interface ILicencaRepository
{
    /// <summary>Obtém a licença local; se não existir, cria com valores padrão (limite_clientes = 0).</summary>
    public Task<Licenca> ObterOuCriarAsync(CancellationToken ct = default);
    /// <summary>
    /// Replaces the stored license. Use LimparSessaoAsync on logout so device_id is kept.
    /// </summary>
    public Task SalvarAsync(Licenca licenca, CancellationToken ct = default);

    /// <summary>
    /// Zera só os campos de sessão (accessToken, accessExpiresAt, refreshToken, instanceId) —
    /// limpeza local de logout (Core.md §2.4-b). device_id já vem vazio no estado de autenticação
    /// (Auth.md §1.2, AuthStore ao abrir) — nunca se perde aqui.
    /// </summary>
    public Task LimparSessaoAsync(CancellationToken ct = default);
}
