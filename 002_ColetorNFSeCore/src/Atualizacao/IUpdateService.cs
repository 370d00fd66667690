/*
 * Two-step update contract: VerificarAsync yields a manifest, which AplicarAsync takes back and
 * turns into a ResultadoDaAtualizacao.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Atualizacao
{
    public interface IUpdateService
    {
        Task<ManifestoDeAtualizacao> VerificarAsync(CancellationToken ct = default);
        Task<ResultadoDaAtualizacao> AplicarAsync(ManifestoDeAtualizacao manifesto, CancellationToken ct = default);
    }
}
