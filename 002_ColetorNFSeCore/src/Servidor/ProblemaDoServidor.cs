namespace ColetorNFSe.Core.Servidor;

/// <summary>Problema estruturado (RFC 9457) devolvido pelo servidor.</summary>
public sealed record ProblemaDoServidor(
    string Type,
    string Title,
    int Status,
    string? Detail,
    string? Instance,
    string Codigo,
    string TraceId,
    string? Plano = null,
    int? Limite = null,
    int? Consumo = null);
