/*
 * Licence contract: a synchronous PodeOperar check, a device id, mode evaluation at a UTC instant
 * the caller gives, and asynchronous login, logout, heartbeat and session lookup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Coleta
{
    public interface ILicenseService
    {
        bool PodeOperar();
        string DeviceId { get; }
        LicencaModo AvaliarModo(DateTimeOffset agoraUtc);
        Task<ResultadoDeLogin> LoginAsync(string email, string senha, CancellationToken ct = default);
        Task LogoutAsync(CancellationToken ct = default);
        Task HeartbeatAsync(CancellationToken ct = default);
        Task<SessaoAtual> ObterSessaoAsync(CancellationToken ct = default);
    }
}
