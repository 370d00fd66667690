/*
 * Contract for keeping the client catalog in step with the server: a full sync, registering a CNPJ
 * under a nickname, and removal by server id.
 */
using System.Threading;
using System.Threading.Tasks;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Core.Coleta
{
    // sincroniza o catálogo de clientes com o servidor
    public interface ICatalogoSyncClient
    {
        Task<ResultadoDaSincronizacao> SincronizarAsync(CancellationToken ct = default);

        Task<ClienteDoCatalogo> CadastrarAsync(string cnpj, string apelido, CancellationToken ct = default);

        Task<PlanoDaConta> RemoverAsync(long servidorId, CancellationToken ct = default);
    }
}
