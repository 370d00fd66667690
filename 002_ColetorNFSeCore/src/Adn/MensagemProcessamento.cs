namespace ColetorNFSe.Core.Adn;

/// <summary>Alerta (status 200, com documentos) ou erro (status 400, sem documentos) do ADN.</summary>
public sealed record MensagemProcessamento(
    string Codigo,
    string Descricao,
    string? Complemento,
    IReadOnlyList<string>? Parametros);
