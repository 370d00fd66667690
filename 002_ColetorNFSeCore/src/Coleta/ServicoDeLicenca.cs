namespace ColetorNFSe.Core.Coleta;

using ColetorNFSe.Core.Persistencia;
using System.Runtime.CompilerServices;

/// <summary>
/// Only Sucesso is required; MotivoGenerico and TraceId default to null, so ResultadoDeLogin(true)
/// leaves both unset.
/// </summary>
public sealed record ResultadoDeLogin(
    bool Sucesso,
    string? MotivoGenerico = null,
    string? TraceId = null);

/// <summary>
/// Estado da sessão pronto para a UI: logado ou não, escritório,
/// modo da licença e situação do dispositivo. Nunca expõe segredo.
/// </summary>
public sealed record SessaoAtual(
    bool Logado,
    string? Email,
    string? CnpjEscritorio,
    string? Papel,
    LicencaModo Modo,
    DateTimeOffset? UltimoContatoOk,
    bool DeviceRevogado,
    PlanoDaConta? Plano = null,
    string? Assinatura = null);
