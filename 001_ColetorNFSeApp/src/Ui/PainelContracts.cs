using System.Text.Json;

namespace ColetorNFSe.App.Ui;

/// <summary>Envelope padrão das mensagens trocadas entre o host e o JS do painel.</summary>
public sealed record MensagemBridge(string Tipo, string? Correlacao, JsonElement Carga);

// ---- Cargas (frontend → host) ----

public sealed record ImportarCertificadoCarga(string PfxBase64, string Senha, string? Cnpj, string? Apelido, string? RazaoSocial);
public sealed record DefinirPastaSaidaCarga(string Caminho);
/// <summary>
/// Points to an installed certificate by thumbprint, so it carries no PFX or password.
/// </summary>
public sealed record RegistrarCertificadoInstaladoCarga(string Thumbprint, string? Apelido);
/// <summary>
/// Competencia may be omitted from the JSON; it then binds as null.
/// </summary>
public sealed record ListarNotasCarga(int ClienteId, string? Competencia = null);
public sealed record ListarCompetenciasCarga(int ClienteId);
public sealed record ComandoDeColetaCarga(int ClienteId);
public sealed record ListarEventosCarga(long DesdeId);
