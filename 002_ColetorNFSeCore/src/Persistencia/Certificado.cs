namespace ColetorNFSe.Core.Persistencia;

using System;
using ColetorNFSe.Core.Certificados;

/// <summary>
/// Registro no banco referente ao certificado ICP-Brasil de um cliente.
/// </summary>
/// <param name="Id">Identificador interno.</param>
/// <param name="Thumbprint">SHA-1 (hex uppercase).</param>
/// <param name="ClienteId">Referência ao cliente titular.</param>
/// <param name="TitularCnpj">CNPJ do titular.</param>
/// <param name="Subject">Subject DN literal.</param>
/// <param name="Emissor">Nome do emissor (CA).</param>
/// <param name="NotBefore">Início de validade.</param>
/// <param name="NotAfter">Final de validade.</param>
/// <param name="StoreLocation">CurrentUser | LocalMachine | Other.</param>
/// <param name="Status">Classificação válido, quasevencendo ou vencido.</param>
/// <param name="UltimaVerificacao">Última execução do job de verificação.</param>
public sealed record Certificado(
    int          Id,
    string       Thumbprint,
    int          ClienteId,
    string       TitularCnpj,
    string       Subject,
    string       Emissor,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string       StoreLocation,
    CertStatus   Status,
    DateTimeOffset? UltimaVerificacao);
