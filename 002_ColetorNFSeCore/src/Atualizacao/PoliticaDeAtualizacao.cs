/*
 * Sets the Authenticode mode at compile time to Desligado; changing it requires a rebuild.
 */
namespace ColetorNFSe.Core.Atualizacao
{
    public static class PoliticaDeAtualizacao
    {
        public const ModoAuthenticode Authenticode = ModoAuthenticode.Desligado;
    }
}
