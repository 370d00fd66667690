using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;

using static ColetorNFSe.Core.Coleta.LayoutPastaSaida;

namespace ColetorNFSe.Infrastructure.Coleta;

/// <summary>
/// Monta os eventos de NFS-e (cancelamento, substituição, confirmação/rejeição do
/// tomador…) recebidos do ADN: grava o XML em
/// <c>{raiz}\{CNPJ seguro}\eventos\</c> com o nome
/// <c>{chave}-{TipoEvento}-{NumSeq}.xml</c> e devolve o lote de persistência.
/// Um NSU de <c>tipoDocumento=EVENTOS</c> é <b>um único</b> evento (por isso cada
/// item vira um arquivo próprio).
/// </summary>
public sealed class EventoWriter : IEventoWriter
{
    private const string SubPastaEventos = "eventos";

    private readonly GravadorXmlSaida _gravador;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;

    public EventoWriter(GravadorXmlSaida gravador, IClock clock, ILocalLogger logger)
    {
        _gravador = gravador;
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<EventoParaPersistir> PrepararAsync(
        string cnpj,
        DistribuicaoNSU item,
        byte[] xmlBytes,
        CancellationToken ct = default)
    {
        // cnpj sempre 14 dígitos: aqui é montado o caminho de saída do cliente.
        var cnpjLimpo = SoDigitos(cnpj);
        // The client's CNPJ must be exactly 14 digits after stripping punctuation, since it names
        // the output folder.
        if (cnpjLimpo.Length != 14)
        {
            throw new InvalidOperationException(
                $"CNPJ do cliente inválido para montar o caminho de saída (NSU {item.Nsu}).");
        }

        // The key of the referenced invoice names the file; an event without one cannot be saved
        // and fails the item.
        var chave = SoDigitos(item.ChaveAcesso ?? string.Empty);
        if (chave.Length == 0)
        {
            throw new InvalidOperationException(
                $"Evento sem chave de acesso da NFS-e referenciada (NSU {item.Nsu}).");
        }

        // A missing event type still yields a file name, using Desconhecido, rather than failing.
        var tipoEvento = item.TipoEvento ?? TipoEventoDFe.Desconhecido;
        // The sequence number keeps two different events of the same type on the same invoice from
        // overwriting each other's file.
        var numSeq = NumeroDeSequencia(xmlBytes, item.Nsu);
        var nomeArquivo = $"{chave}-{tipoEvento}-{numSeq}.xml";

        var caminho = await _gravador
            .GravarAsync(
                cnpjLimpo,
                SubPastaEventos,
                nomeArquivo,
                xmlBytes,
                ct)
            .ConfigureAwait(false);

        // The hash is over the exact bytes written, as lowercase hex, e.g. 64 characters for
        // SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(xmlBytes)).ToLowerInvariant();

        _logger.Info($"Evento gravado: NSU {item.Nsu}, tipo {tipoEvento}, {xmlBytes.Length} bytes.");
        return new EventoParaPersistir(
            ChaveNfseReferenciada: chave,
            TipoEvento: tipoEvento.ToString(),
            NumSeq: numSeq,
            Nsu: item.Nsu,
            CaminhoArquivo: caminho,
            HashSha256: hash,
            BaixadaEm: _clock.UtcNow,
            SituacaoResultante: SituacaoDe(tipoEvento));
    }

    /// <summary>Estado que o evento deixa a nota-alvo (<c>null</c> se não muda).</summary>
    private static SituacaoNota? SituacaoDe(TipoEventoDFe tipo) => tipo switch
    {
        TipoEventoDFe.Cancelamento or TipoEventoDFe.CancelamentoPorOficio
            => SituacaoNota.Cancelada,
        TipoEventoDFe.CancelamentoPorSubstituicao => SituacaoNota.Substituida,
        _ => null,
    };

    /// <summary>
    /// Lê a sequência do evento (<c>nSeqEvento</c> ou <c>nSeq</c>) do XML; sem ela, usa 1.
    /// Desempata duas coletas do mesmo evento da mesma nota.
    /// </summary>
    private int NumeroDeSequencia(byte[] xmlBytes, long nsu)
    {
        try
        {
            using var leitura = new MemoryStream(xmlBytes, writable: false);
            var doc = XDocument.Load(leitura);
            // The first nSeqEvento or nSeq anywhere in the document wins, in any namespace.
            var numero = doc.Descendants().FirstOrDefault(e =>
                e.Name.LocalName is "nSeqEvento" or "nSeq")?.Value?.Trim();
            // Zero, negative, non-numeric or missing values all fall back to 1.
            if (!string.IsNullOrEmpty(numero)
                && int.TryParse(numero, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
                && n > 0)
            {
                return n;
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            _logger.Aviso($"Não foi possível ler a sequência do evento (NSU {nsu}); usando 1.", ex);
        }

        return 1;
    }
}
