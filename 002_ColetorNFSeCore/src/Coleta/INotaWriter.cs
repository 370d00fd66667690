using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Coleta
{
    public interface INotaWriter
    {
        /// <summary>
        /// Builds the note record from the xml; persisting it is the caller's job.
        /// </summary>
        Task<ColetorNFSe.Core.Persistencia.NotaParaPersistir> PrepararAsync(string cnpj, long nsu, byte[] xmlBytes, CancellationToken ct = default);
    }
}
