using ColetorNFSe.Core.Adn;

namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// O que o coletor sabe sobre uma nota ao terminar de baixá-la (dominio.md §9).
///
/// É construído no último momento — junto com o <see cref="Nota"/> que vai para o
/// outbox — e dali em diante carrega sempre os dois juntos. Isso garante que a
/// informação de baixa chega ao banco pelo mesmo caminho, e pela mesma transação,
/// que o resto do registro do evento. Monte-a aqui e passe junto.
///
/// Os campos vêm na ordem do DDL da tabela <c>nota</c>, nao alfabetica.
///
/// <para>
/// Fica em Core, e nao em Infra, porque o cliente do servidor também a usa na
/// montagem do heartbeat. Sao duas maneiras de falar com o mesmo banco; a forma do
/// dado nao pode depender da ferramenta (§2: Core não conhece EF Core nem qualquer
/// outro detalhe de implementação — contrato.md §1.1).
/// </para>
/// </summary>
public sealed record NotaParaPersistir(
    string ChaveAcesso,
    long Nsu,
    TipoDocumentoDFe TipoDocumento,
    SituacaoNota Situacao,
    DateTimeOffset? DataEmissao,
    // YYYYMM da competência. É a coluna pesada em I/O de escrita na consulta de
    // período (§2) — por isso sai preenchida aqui na baixa, e nao calculada de
    // novo na leitura.
    string Competencia,
    // O caminho do XML, relativo à pasta raiz da biblioteca. Nunca absoluto: o
    // banco fica onde o XML fica, e os dois precisam poder mudar de lugar juntos.
    string CaminhoArquivo,
    string HashSha256,
    long TamanhoBytes,
    DateTimeOffset BaixadaEm,
    // O que a NFS-e diz sobre quem emitiu e sobre quem recebeu. Vêm do schema
    // DPS-v1.00.xsd — ver em Parsing/Parser.cs o que as reabilitou.
    string? CnpjEmitente = null,
    string? CnpjTomador = null)
{
    /// <summary>
    /// Each property restates its positional parameter with the same init accessor. The initializer
    /// is what copies the constructor argument in, so dropping it leaves the property at its
    /// default.
    /// </summary>
    public string ChaveAcesso { get; init; } = ChaveAcesso;
    public long Nsu { get; init; } = Nsu;
    public TipoDocumentoDFe TipoDocumento { get; init; } = TipoDocumento;
    public SituacaoNota Situacao { get; init; } = Situacao;
    public DateTimeOffset? DataEmissao { get; init; } = DataEmissao;
    public string Competencia { get; init; } = Competencia;
    public string CaminhoArquivo { get; init; } = CaminhoArquivo;
    public string HashSha256 { get; init; } = HashSha256;
    public long TamanhoBytes { get; init; } = TamanhoBytes;
    public DateTimeOffset BaixadaEm { get; init; } = BaixadaEm;
    /// <summary>
    /// Both CNPJs are null when the caller supplies nothing. They stay last because optional
    /// parameters must follow the required ones in the positional list.
    /// </summary>
    public string? CnpjEmitente { get; init; } = CnpjEmitente;
    public string? CnpjTomador { get; init; } = CnpjTomador;
}
