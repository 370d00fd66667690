/*
 * Immutable records give the request and response shapes for login, token refresh, client
 * registration and heartbeat exchanges with the server, with no behavior of their own; nullable
 * members mark optional fields.
 */
namespace ColetorNFSe.Core.Servidor;

// ── Login ─────────────────────────────────────────────────────────────────────

public sealed record DispositivoDoLogin(string DeviceId, string Status);

// ── Refresh ───────────────────────────────────────────────────────────────────

public sealed record RequisicaoComRefreshToken(string RefreshToken);

/// <summary>
/// Carries a new refresh token alongside the access token, with expiry as an offset-aware instant.
/// </summary>
public sealed record RespostaDeRefresh(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiraEm);

// ── Cliente ───────────────────────────────────────────────────────────────────

public sealed record RequisicaoDeCliente(string Cnpj, string Apelido);

// ── Heartbeat ─────────────────────────────────────────────────────────────────

public sealed record RequisicaoDeHeartbeat(
    string VersaoApp,
    TelemetriaDoHeartbeat? Telemetria);

/// <summary>
/// Every counter is nullable and can be absent.
/// </summary>
public sealed record TelemetriaDoHeartbeat(
    string Data,
    int? NotasColetadas,
    IReadOnlyDictionary<string, int>? ErrosPorStatus,
    int? CertsExpirando,
    int? LatenciaP50Ms);

/// <summary>
/// Plano defaults to null, so callers may omit it.
/// </summary>
public sealed record RespostaDeHeartbeat(
    string Assinatura,
    bool DeviceRevogado,
    UpdateDisponivel? UpdateDisponivel,
    PlanoDoServidor? Plano = null);

public sealed record UpdateDisponivel(
    string Versao,
    bool Obrigatoria);
