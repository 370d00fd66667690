/*
 * Lease contract per CNPJ and device: renewing or acquiring returns a RespostaLease, and
 * LiberarAsync releases it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Coleta
{
    public interface ILeaseClient
    {
        Task<RespostaLease> RenovarOuAdquirirAsync(string cnpj, string deviceId, CancellationToken ct);
        Task LiberarAsync(string cnpj, string deviceId, CancellationToken ct);
    }
}
