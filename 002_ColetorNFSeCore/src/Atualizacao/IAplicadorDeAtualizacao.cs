/*
 * Contract for applying an update package and then restarting the application.
 */
namespace ColetorNFSe.Core.Atualizacao;

using System.Threading;
using System.Threading.Tasks;

public interface IAplicadorDeAtualizacao
{
    Task AplicarEReiniciarAsync(string caminhoDoPacote, CancellationToken ct = default);
}
