using System;

namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Motivo de uma falha de coleta registrada na telemetria. O enum é a fonte da lista fechada;
/// <see cref="MotivoDeFalhaColetaExtensions.ParaChaveDeTelemetria"/> gera a string exata que vai no payload.
/// </summary>
public enum MotivoDeFalhaColeta
{
    /// <summary>
    /// The integer order of members can shift when members are inserted; the telemetry payload
    /// carries the string key, not the number.
    /// </summary>
    LeaseNegado,
    ServidorIndisponivel,
    CertificadoInvalido,
    AdnCertificado,
    AdnTransiente,
    AdnRespostaInvalida,
    LoteAnomalo,
    SaidaIndisponivel,
    RejeicaoCertificado,
    Rejeicao,
    FalhaInesperada
}

/// <summary>
/// Every new member needs a matching arm in ParaChaveDeTelemetria, otherwise serializing it throws
/// at runtime instead of failing to compile.
/// </summary>
public static class MotivoDeFalhaColetaExtensions
{
    /// <summary>
    /// Chave literal enviada no payload da telemetria, em maiúsculas separadas por sublinhado.
    /// </summary>
    public static string ParaChaveDeTelemetria(this MotivoDeFalhaColeta motivo) => motivo switch
    {
        MotivoDeFalhaColeta.LeaseNegado => "LEASE_NEGADO",
        MotivoDeFalhaColeta.ServidorIndisponivel => "SERVIDOR_INDISPONIVEL",
        MotivoDeFalhaColeta.CertificadoInvalido => "CERTIFICADO_INVALIDO",
        MotivoDeFalhaColeta.AdnCertificado => "ADN_CERTIFICADO",
        MotivoDeFalhaColeta.AdnTransiente => "ADN_TRANSIENTE",
        MotivoDeFalhaColeta.AdnRespostaInvalida => "ADN_RESPOSTA_INVALIDA",
        MotivoDeFalhaColeta.LoteAnomalo => "LOTE_ANOMALO",
        MotivoDeFalhaColeta.SaidaIndisponivel => "SAIDA_INDISPONIVEL",
        MotivoDeFalhaColeta.RejeicaoCertificado => "REJEICAO_CERTIFICADO",
        MotivoDeFalhaColeta.Rejeicao => "REJEICAO",
        MotivoDeFalhaColeta.FalhaInesperada => "FALHA_INESPERADA",
        _ => throw new ArgumentOutOfRangeException(nameof(motivo))
    };
}
