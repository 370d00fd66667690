using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;

namespace ColetorNFSe.Infrastructure.Ui;

/// <summary>
/// Converte os registros do banco e do store nos records que a tela lê (Core.Ui).
/// </summary>
internal static class MapeamentoUi
{
    public static EstadoColetaDto Estado(ColetaEstado estado) => new(
        estado.Estado.ToString(),
        estado.UltNsu,
        estado.ProximaConsultaEm,
        estado.UltimaColetaEm,
        estado.UltimoStatusProcessamento,
        estado.TentativasErro);

    /// <summary>Certificado recém-lido do store: o status é avaliado agora.</summary>
    public static SaudeCertificadoDto Saude(CertInfo info, ICertificateHealthService avaliador, IClock clock) =>
        Saude(info.Thumbprint, avaliador.Evaluate(info, clock.UtcNow), info.NotAfter, clock);

    /// <summary>Certificado cadastrado: vale o status da última revisão.</summary>
    public static SaudeCertificadoDto Saude(Certificado certificado, IClock clock) =>
        Saude(certificado.Thumbprint, certificado.Status, certificado.NotAfter, clock);

    private static SaudeCertificadoDto Saude(string thumbprint, CertStatus status, DateTimeOffset notAfter, IClock clock) =>
        new(thumbprint, status.ToString(), notAfter, (int)Math.Floor((notAfter - clock.UtcNow).TotalDays));

    public static NotaResumo Nota(Nota nota, string cnpjCliente) => new(
        nota.ChaveAcesso,
        nota.Nsu,
        nota.TipoDocumento.ToString(),
        nota.Situacao.ToString(),
        PapelNotas.Derivar(cnpjCliente, nota.CnpjEmitente, nota.CnpjTomador).ToString(),
        nota.Competencia,
        nota.DataEmissao,
        nota.BaixadaEm);
}
