// Substituto da API de distribuição de DF-e do Ambiente Nacional (ADN), servidor do governo que não
// se tem aqui, escrito a partir dos chamadores do coletor (AdnHttpClient, AdnRespostaParser).
// HTTP simples em loopback: o certificado de cliente não é apresentado e o CNPJ vem de
// cnpjConsulta. Os documentos são os XMLs de uma pasta; o NSU segue a ordem dos nomes dos arquivos.
//
// Uso: dotnet run --project stubs/Adn -- --urls http://127.0.0.1:5090 [--documentos <caminho absoluto da pasta>]
// Aponte o coletor com Coletor__Adn__BaseUrl=http://127.0.0.1:5090/
using System.IO.Compression;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

var pasta = app.Configuration["documentos"] ?? Path.Combine(AppContext.BaseDirectory, "documentos");
var documentos = Directory.GetFiles(pasta, "*.xml").Order(StringComparer.Ordinal)
    .Select((arquivo, indice) => Documento.Ler(indice + 1L, File.ReadAllBytes(arquivo))).ToList();

app.MapGet("/DFe/{nsu:long}", (long nsu, bool? lote, string? cnpjConsulta) =>
{
    if (cnpjConsulta is not { Length: 14 } || !cnpjConsulta.All(char.IsAsciiDigit))
        return Responder(400, "REJEICAO", [], new { Codigo = "CNPJ_CONSULTA", Descricao = "cnpjConsulta ausente ou inválido." });
    var doCnpj = documentos.Where(d => d.Nsu > nsu && d.Cita(cnpjConsulta, documentos)).Take(lote == false ? 1 : 50).ToList();
    return ResponderLote(doCnpj);
});

app.MapGet("/NFSe/{chave}/Eventos", (string chave) =>
    ResponderLote(documentos.Where(d => d.TipoDocumento == "EVENTO" && d.ChaveAcesso == chave).ToList()));

await app.StartAsync();
Console.WriteLine($"ADN (substituto) com {documentos.Count} documento(s) ouvindo em {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();

static IResult ResponderLote(List<Documento> lote) => lote.Count == 0
    ? Responder(400, "NENHUM_DOCUMENTO_LOCALIZADO", [])
    : Responder(200, "DOCUMENTOS_LOCALIZADOS", lote.Select(d => d.ParaLote()).ToList());

static IResult Responder(int status, string situacao, List<object> lote, object? erro = null) => Results.Json(new
{
    StatusProcessamento = situacao,
    LoteDFe = lote,
    Alertas = Array.Empty<object>(),
    Erros = erro is null ? [] : new[] { erro },
    TipoAmbiente = "HOMOLOGACAO",
    VersaoAplicativo = "stub",
    DataHoraProcessamento = DateTimeOffset.UtcNow,
}, statusCode: status);

internal sealed record Documento(long Nsu, string ChaveAcesso, string TipoDocumento, string? TipoEvento, string[] Cnpjs, byte[] Xml)
{
    private static readonly Dictionary<string, string> TiposDeEvento = new()
    {
        ["e101101"] = "CANCELAMENTO",
        ["e105102"] = "CANCELAMENTO_POR_SUBSTITUICAO",
    };

    public static Documento Ler(long nsu, byte[] xml)
    {
        var raiz = XDocument.Load(new MemoryStream(xml)).Root!;
        string? Valor(XElement? e, string nome) => e?.Descendants().FirstOrDefault(x => x.Name.LocalName == nome)?.Value.Trim();
        XElement? Elemento(string nome) => raiz.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == nome);

        if (Elemento("infNFSe") is { } nota)
        {
            var chave = string.Concat((nota.Attribute("Id")?.Value ?? "").Where(char.IsAsciiDigit));
            string[] cnpjs = [Valor(Elemento("emit"), "CNPJ") ?? "", Valor(Elemento("toma"), "CNPJ") ?? ""];
            return new(nsu, chave, "NFSE", null, cnpjs, xml);
        }

        var tipo = raiz.Descendants().Select(x => x.Name.LocalName).FirstOrDefault(TiposDeEvento.ContainsKey);
        return new(nsu, Valor(raiz, "chNFSe") ?? "", "EVENTO", tipo is null ? "OUTRO" : TiposDeEvento[tipo], [], xml);
    }

    /// <summary>A nota cita o CNPJ como emitente ou tomador; o evento, pela nota a que se refere.</summary>
    public bool Cita(string cnpj, List<Documento> todos) => TipoDocumento == "NFSE"
        ? Cnpjs.Contains(cnpj)
        : todos.Any(d => d.TipoDocumento == "NFSE" && d.ChaveAcesso == ChaveAcesso && d.Cnpjs.Contains(cnpj));

    public object ParaLote()
    {
        using var compactado = new MemoryStream();
        using (var gzip = new GZipStream(compactado, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(Xml);
        return new
        {
            NSU = Nsu,
            ChaveAcesso,
            TipoDocumento,
            TipoEvento,
            ArquivoXml = Convert.ToBase64String(compactado.ToArray()),
            DataHoraGeracao = DateTimeOffset.UtcNow,
        };
    }
}
