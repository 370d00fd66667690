namespace ColetorNFSe.Core.Ui;

/// <summary>
/// O snapshot do dashboard: um item por cliente ativo. Revisao numera o snapshot para a tela.
/// </summary>
public sealed record DashboardSnapshot(IReadOnlyList<ClienteDashboard> Clientes, long Revisao);

/// <summary>
/// Um cliente na visão geral: estado da coleta, notas da competência atual e a saúde do pior
/// certificado (null quando o cliente não tem certificado).
/// </summary>
public sealed record ClienteDashboard(
    int Id,
    string Cnpj,
    string? Apelido,
    string? RazaoSocial,
    EstadoColetaDto Estado,
    int NotasNaCompetencia,
    SaudeCertificadoDto? Certificado);

/// <summary>
/// O <c>ColetaEstado</c> como a tela o lê, com o estado por nome.
/// </summary>
public sealed record EstadoColetaDto(
    string Estado,
    long UltNsu,
    DateTimeOffset? ProximaConsultaEm,
    DateTimeOffset? UltimaColetaEm,
    string? UltimoStatusProcessamento,
    int TentativasErro);

/// <summary>
/// Saúde de um certificado: o status por nome e quantos dias faltam para vencer.
/// </summary>
public sealed record SaudeCertificadoDto(
    string Thumbprint,
    string Status,
    DateTimeOffset NotAfter,
    int DiasParaExpirar);
