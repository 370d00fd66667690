/*
 * Contract for fetching the update manifest for a channel, given the version currently installed.
 */
namespace ColetorNFSe.Core.Atualizacao
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IClienteDeManifesto
    {
        Task<ManifestoDeAtualizacao> ObterAsync(string canal, string versaoAtual, CancellationToken ct = default);
    }
}
