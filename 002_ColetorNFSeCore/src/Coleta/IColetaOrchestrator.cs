/*
 * Contract that runs one collection for a client identified by its id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Coleta
{
    public interface IColetaOrchestrator
    {
        Task ColetarAsync(int clienteId, CancellationToken ct);
    }
}
