/*
 * Seven refusal reasons for the UI; Nenhum, the first, is the enum's default value.
 */
namespace ColetorNFSe.Core.Ui;

public enum MotivoDaRecusa
{
    Nenhum,
    CertificadoInvalido,
    CnpjNaoIdentificado,
    SemNotasNoAdn,
    NaoFoiPossivelVerificar,
    LimiteDoPlano,
    ServidorIndisponivel
}
