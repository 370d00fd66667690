/*
 * Read-only event lookups, each scoped to one client id.
 */
namespace ColetorNFSe.Core.Persistencia;

public interface IEventoRepository
{
    public Task<IReadOnlyList<Evento>> ListarPorClienteAsync(int clienteId, CancellationToken ct = default);
    /// <summary>
    /// Also filters by the NFS-e key within that client.
    /// </summary>
    public Task<IReadOnlyList<Evento>> ListarPorChaveNfseAsync(int clienteId, string chaveNfse, CancellationToken ct = default);
}
