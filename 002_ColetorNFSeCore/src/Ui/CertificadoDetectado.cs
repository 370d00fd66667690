/*
 * Immutable record of a detected certificate: identity, validity window, status, days to expiry
 * and whether it is already registered.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record CertificadoDetectado(
    string Thumbprint,
    string Subject,
    string? Titular,
    string? Emissor,
    string? TitularCnpj,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string Status,
    int? DiasParaExpirar,
    bool JaCadastrado);
