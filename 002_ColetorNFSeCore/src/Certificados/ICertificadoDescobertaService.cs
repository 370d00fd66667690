/*
 * Contract that asynchronously discovers certificates and returns them as a read-only list of
 * CertificadoDetectado.
 */
namespace ColetorNFSe.Core.Certificados
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using ColetorNFSe.Core.Ui;

    public interface ICertificadoDescobertaService
    {
        Task<IReadOnlyList<CertificadoDetectado>> DescobrirAsync(CancellationToken ct = default);
    }
}
