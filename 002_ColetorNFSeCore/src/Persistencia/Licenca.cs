namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Sessão do Coletor na plataforma veltetec (<c>spec-nfse-veltetec.md</c> seções 11 e 6.6): o
/// conector posiciona o <c>device_id</c>, o JWT de acesso e o refresh aqui.
/// </summary>
public sealed record Licenca(
    string DeviceId,
    string Email,
    long? ContaId,
    string? CnpjEscritorio,
    string? Papel,
    string? AccessToken,
    DateTimeOffset? AccessExpiraEm,
    string? RefreshToken,
    DateTimeOffset? UltimoHeartbeatOk,
    bool DeviceRevogado,
    string Assinatura,
    PlanoDaConta? Plano = null)
{
    /// <summary>Há sessão emitida (segredos armazenados).</summary>
    public bool TemSessao => !string.IsNullOrEmpty(RefreshToken);
}
