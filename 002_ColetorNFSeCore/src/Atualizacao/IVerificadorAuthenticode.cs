/*
 * Contract for checking a file's Authenticode signature, and the modes that PoliticaDeAtualizacao
 * chooses from.
 */
namespace ColetorNFSe.Core.Atualizacao
{
    public interface IVerificadorAuthenticode
    {
        void Verificar(string caminhoDoArquivo);
    }

    // política vigente em PoliticaDeAtualizacao
    public enum ModoAuthenticode
    {
        Exige = 0,
        SoRegistra = 1,
        Desligado = 2,
    }
}
