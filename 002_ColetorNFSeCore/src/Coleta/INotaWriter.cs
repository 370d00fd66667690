/*
 * Turns the XML bytes for one NSU and CNPJ into a NotaParaPersistir ready for storage.
 */
using System.Threading;
using System.Threading.Tasks;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Core.Coleta
{
    public interface INotaWriter
    {
        Task<NotaParaPersistir> PrepararAsync(string cnpj, long nsu, byte[] xmlBytes, CancellationToken ct = default);
    }
}
