/*
 * Contract for checking a ManifestoDeAtualizacao's signature; Verificar returns void.
 */
namespace ColetorNFSe.Core.Atualizacao
{
    public interface IVerificadorDeAssinaturaDoManifesto
    {
        void Verificar(ManifestoDeAtualizacao manifesto);
    }
}
