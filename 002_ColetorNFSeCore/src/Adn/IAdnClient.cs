/*
 * Defines the client contract for the ADN and the enums that describe its responses. Documents are
 * requested by NSU, and events by access key. Each call carries a certificate thumbprint, and
 * IDfeDecoder turns a Base64 XML payload into bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Adn
{
    // contrato do client da ADN
    public interface IAdnClient
    {
        // consulta por NSU
        Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string cnpjConsulta, CancellationToken ct);
        /// <summary>
        /// The same NSU query with an extra lote flag; the shorter overload takes no flag, so its
        /// choice is left to the implementation.
        /// </summary>
        Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string cnpjConsulta, bool lote, CancellationToken ct);
        // consulta eventos de uma NFS-e pela chave de acesso
        Task<RespostaDFe> ObterEventosAsync(string thumbprint, string chaveAcesso, CancellationToken ct);
    }

    public interface IDfeDecoder
    {
        byte[] Decodificar(string arquivoXmlBase64);
    }

    /// <summary>
    /// Separates a response that found documents, one that found none, and a rejection.
    /// </summary>
    public enum StatusProcessamentoDFe
    {
        DocumentosLocalizados = 0,
        NenhumDocumentoLocalizado = 1,
        Rejeicao = 2,
    }

    public enum TipoAmbienteDFe
    {
        Producao = 0,
        Homologacao = 1,
    }

    /// <summary>
    /// Nenhum at 0 is the value a TipoDocumentoDFe field holds when it was never set.
    /// </summary>
    public enum TipoDocumentoDFe
    {
        Nenhum = 0,
        Dps = 1,
        PedidoRegistroEvento = 2,
        Nfse = 3,
        Evento = 4,
        Cnc = 5,
    }

    /// <summary>
    /// Desconhecido (6) follows the six named event kinds, 0 to 5.
    /// </summary>
    public enum TipoEventoDFe
    {
        Cancelamento = 0,
        CancelamentoPorSubstituicao = 1,
        CancelamentoPorOficio = 2,
        BloqueioPorOficio = 3,
        DesbloqueioPorOficio = 4,
        ConfirmacaoTacita = 5,
        Desconhecido = 6,
    }
}
