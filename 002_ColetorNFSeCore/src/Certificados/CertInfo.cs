using System;

namespace ColetorNFSe.Core.Certificados;

/// <summary>
/// Metadado do certificado que o aplicativo leu e guardou: impressão digital, titular, emissor,
/// CNPJ do titular e período de validade.
/// </summary>
public sealed record CertInfo(
    string Thumbprint,
    string Subject,
    string Emissor,
    string TitularCnpj,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter);
