using System;

namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Motivo de uma falha de coleta registrada na telemetria. O enum é a fonte da lista fechada;
/// <see cref="MotivoDeFalhaColetaExtensions.ParaChaveDeTelemetria"/> gera a string exata que vai no payload.
/// A classe de falha de coleta que vira contador na telemetria. A recusa do
/// certificado (RejeicaoCertificado) fica fora da contagem de saúde da coleta: é falha da UI
/// (do canal por onde o certificado chega), não da coleta, e só entra por decisão da própria
/// tela (UI.md §8).
/// </summary>
public enum MotivoDeFalhaColeta
{
    /// <summary>
    /// The integer order of members can shift when members are inserted; the telemetry payload
    /// carries the string key, not the number.
    /// These names become telemetry counter classes. Renaming a member changes the counter class
    /// that is accumulated.
    /// </summary>
    LeaseNegado,
    ServidorIndisponivel,
    CertificadoInvalido,    // handshake mTLS tratado localmente, sem tocar em NSU (→ ErroCert)
    AdnCertificado,         // resposta HTTP 403/SSL no uso do certificado
    AdnTransiente,
    AdnRespostaInvalida,
    LoteAnomalo,
    SaidaIndisponivel,      // caminho de saída do cliente inalcançável — lote adiado, não consumido (Lotes.md §7)
    /// <summary>
    /// Counted as a UI failure and kept out of collection health, so health reports must exclude
    /// it.
    /// </summary>
    RejeicaoCertificado,    // recusa do certificado pela tela (UI.md §8) — contador de falha da UI, fora da saúde da coleta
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
