using System.Globalization;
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
/// Monta as notas coletadas do ADN: valida o XML como bem-formado e grava em disco
/// na subpasta da competência e do papel da nota, com o nome <c>{chave}.xml</c>,
/// extraindo chave e competência do próprio XML e derivando o papel pelos CNPJs
/// encontrados.
///
/// Eventos <b>não</b> são notas: vão para <c>{cnpj}/eventos/</c> pelo
/// <c>EventoWriter</c>.
/// </summary>
public sealed class NotaWriter : INotaWriter
{
    /// <summary>Elemento da chave de acesso da NFS-e (atributo <c>Id</c> do <c>infNFSe</c>).</summary>
    private const string ElementoNota = "infNFSe";

    /// <summary>Elemento da data de competência.</summary>
    private const string ElementoCompetencia = "dCompet";

    private readonly GravadorXmlSaida _gravador;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;

    public NotaWriter(GravadorXmlSaida gravador, IClock clock, ILocalLogger logger)
    {
        _gravador = gravador;
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<NotaParaPersistir> PrepararAsync(
        string cnpj,
        long nsu,
        byte[] xmlBytes,
        CancellationToken ct = default)
    {
        // All extraction runs before anything is written, so a note missing key or competence
        // never reaches disk.
        var doc = CarregarXml(xmlBytes);
        var chave = ExtrairChave(doc, nsu);
        var competencia = ExtrairCompetencia(doc, nsu);
        var emissaoUtc = ExtrairDataEmissao(doc);
        var cnpjEmitente = ExtrairEmitente(doc, chave);
        // The taker may be absent; a null here is passed on to role derivation.
        var cnpjTomador = ExtrairDocumentoDe(doc, "toma");

        var cnpjLimpo = SoDigitos(cnpj);
        if (cnpjLimpo.Length != 14)
        {
            throw new InvalidOperationException(
                $"CNPJ do cliente inválido para montar o caminho de saída (NSU {nsu}).");
        }

        // The role comes from comparing the client's CNPJ with the issuer and taker, which sets
        // the issued or received subfolder.
        var papel = PapelNotas.Derivar(cnpjLimpo, cnpjEmitente, cnpjTomador);
        var nomeArquivo = $"{chave}.xml";
        var subPasta = LayoutPastaSaida.SubPastaDaNota(competencia, papel);

        var caminho = await _gravador
            .GravarAsync(cnpjLimpo, subPasta, nomeArquivo, xmlBytes, ct)
            .ConfigureAwait(false);

        var hash = Convert.ToHexString(SHA256.HashData(xmlBytes)).ToLowerInvariant();

        _logger.Debug($"Nota gravada: NSU {nsu}, {xmlBytes.Length} bytes.");
        return new NotaParaPersistir(
            ChaveAcesso: chave,
            Nsu: nsu,
            TipoDocumento: TipoDocumentoDFe.Nfse,
            Situacao: SituacaoNota.Ativa,
            DataEmissao: emissaoUtc,
            Competencia: competencia,
            CaminhoArquivo: caminho,
            HashSha256: hash,
            TamanhoBytes: xmlBytes.LongLength,
            BaixadaEm: _clock.UtcNow,
            CnpjEmitente: cnpjEmitente,
            CnpjTomador: cnpjTomador);
    }

    /// <summary>
    /// Valida o XML: é obrigatório ser XML bem-formado.
    /// </summary>
    private static XDocument CarregarXml(byte[] xmlBytes)
    {
        try
        {
            using var ms = new MemoryStream(xmlBytes, writable: false);
            return XDocument.Load(ms);
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException(
                "XML de NFS-e ilegível (não é XML bem-formado).", ex);
        }
    }

    /// <summary>Extrai a chave de acesso do atributo <c>infNFSe @Id</c> (44 dígitos).</summary>
    private static string ExtrairChave(XDocument doc, long nsu)
    {
        var infNFSe = PrimeiroPorNomeLocal(doc, ElementoNota)
            ?? throw new InvalidOperationException(
                $"NFS-e sem elemento {ElementoNota} (NSU {nsu}).");

        // Only the digits of Id are kept, so any letter prefix on the attribute is dropped.
        var chave = SoDigitos(infNFSe.Attribute("Id")?.Value ?? string.Empty);
        if (chave.Length == 0)
        {
            throw new InvalidOperationException(
                $"NFS-e sem chave de acesso no atributo Id de {ElementoNota} (NSU {nsu}).");
        }

        return chave;
    }

    /// <summary>
    /// Competência no formato <c>AAAA-MM</c> a partir de <c>dCompet</c> (<c>AAAA-MM-DD</c>).
    /// </summary>
    private static string ExtrairCompetencia(XDocument doc, long nsu)
    {
        var dCompet = PrimeiroPorNomeLocal(doc, ElementoCompetencia)?.Value?.Trim();

        // At least seven characters are needed to take the year-month prefix, e.g. 2024-03-15
        // gives 2024-03.
        if (string.IsNullOrEmpty(dCompet) || dCompet.Length < 7)
        {
            throw new InvalidOperationException(
                $"NFS-e sem competência (dCompet) válida (NSU {nsu}).");
        }

        var comp = dCompet[..7]; // AAAA-MM

        if (!EhCompetenciaValida(comp))
        {
            throw new InvalidOperationException(
                $"Competência fora do formato AAAA-MM (NSU {nsu}).");
        }

        return comp;
    }

    /// <summary>
    /// Data de emissão (<c>dhEmi</c>, ou <c>dhProc</c> na falta dela), ou <c>null</c>
    /// quando o XML não a traz ou ela não é uma data válida.
    /// </summary>
    private static DateTimeOffset? ExtrairDataEmissao(XDocument doc)
    {
        // The processing time is used only when dhEmi is missing entirely; an unparsable dhEmi
        // gives null without trying dhProc.
        var texto = PrimeiroPorNomeLocal(doc, "dhEmi")?.Value
            ?? PrimeiroPorNomeLocal(doc, "dhProc")?.Value;
        // RoundtripKind keeps the offset written in the XML instead of converting to local time.
        if (string.IsNullOrWhiteSpace(texto)
            || !DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var emissao))
        {
            return null;
        }

        return emissao;
    }

    /// <summary>
    /// CNPJ do emitente (bloco <c>emit</c>). Cai para o CNPJ embutido na chave de acesso
    /// quando o bloco não traz documento.
    /// </summary>
    private static string? ExtrairEmitente(XDocument doc, string chave)
    {
        // A CPF found in emit is returned as is; the key is used only when emit has no document at
        // all.
        return ExtrairDocumentoDe(doc, "emit") ?? EmitenteDaChave(chave);
    }

    private static string? EmitenteDaChave(string chave)
    {
        // Posição 10..23 (1-indexado) = CNPJ do emitente.
        return chave.Length >= 23 ? chave.Substring(9, 14) : null;
    }

    /// <summary>
    /// Documento (<c>CNPJ</c> ou <c>CPF</c>, só dígitos) do primeiro elemento com esse
    /// nome dentro do container informado; <c>null</c> quando não há documento.
    /// </summary>
    private static string? ExtrairDocumentoDe(XDocument doc, string nomeContainer)
    {
        var container = PrimeiroPorNomeLocal(doc, nomeContainer);
        // Only the first CNPJ or CPF under the container is taken, even if nested blocks hold
        // more.
        var documento = container?
            .Descendants()
            .FirstOrDefault(e => e.Name.LocalName is "CNPJ" or "CPF")?
            .Value;

        var limpo = SoDigitos(documento ?? string.Empty);
        return limpo.Length == 0 ? null : limpo;
    }

    /// <summary>Primeiro elemento (qualquer namespace) com o nome local informado.</summary>
    private static XElement? PrimeiroPorNomeLocal(XDocument doc, string nomeLocal)
    {
        return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == nomeLocal);
    }
}
