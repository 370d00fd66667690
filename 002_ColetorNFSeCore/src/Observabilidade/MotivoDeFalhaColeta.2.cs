namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// A classe de falha de coleta que vira contador na telemetria (acordão 3.18). A recusa do
/// certificado (RejeicaoCertificado) fica fora da contagem de saúde da coleta: é falha da UI
/// (do canal por onde o certificado chega), não da coleta, e só entra por decisão da própria
/// tela (UI.md §8).
/// </summary>
public enum MotivoDeFalhaColeta
{
    /// <summary>
    /// These names become telemetry counter classes. Renaming a member changes the counter class
    /// that is accumulated.
    /// </summary>
    LeaseNegado,
    ServidorIndisponivel,
    CertificadoInvalido,    // handshake mTLS tratado localmente, sem tocar em NSU (acordão 4.7 → ErroCert)
    AdnCertificado,         // resposta HTTP 403/SSL no uso do certificado
    AdnTransiente,
    AdnRespostaInvalida,
    LoteAnomalo,
    SaidaIndisponivel,      // caminho de saída do cliente inalcançável — lote adiado, não consumido (Lotes.md §7)
    /// <summary>
    /// Counted as a UI failure and kept out of collection health, so health reports must exclude
    /// it.
    /// </summary>
    RejeicaoCertificado,    // recusa do certificado pela tela (UI.md §8) — contador de falha da UI, fora da saúde da coleta (acordão 3.18)
    Rejeicao,
    FalhaInesperada
}
