/*
 * Turns a distributed NSU item and its XML bytes into an EventoParaPersistir for a CNPJ.
 */
namespace ColetorNFSe.Core.Coleta
{
    using System.Threading;
    using System.Threading.Tasks;
    using ColetorNFSe.Core.Adn;
    using ColetorNFSe.Core.Persistencia;

    public interface IEventoWriter
    {
        Task<EventoParaPersistir> PrepararAsync(string cnpj, DistribuicaoNSU item, byte[] xmlBytes, CancellationToken ct = default);
    }
}
