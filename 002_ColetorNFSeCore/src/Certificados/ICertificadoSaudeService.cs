/*
 * Contract for an asynchronous review of certificate health that returns no result.
 */
namespace ColetorNFSe.Core.Certificados;

using System.Threading;
using System.Threading.Tasks;

public interface ICertificadoSaudeService
{
    Task RevisarAsync(CancellationToken ct = default);
}
