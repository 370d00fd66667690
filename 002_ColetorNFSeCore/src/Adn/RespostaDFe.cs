namespace ColetorNFSe.Core.Adn;

/// <summary>Resposta completa do lote de distribuição para uma compilação.</summary>
/// <param name="Status"><c>DOCUMENTOS_LOCALIZADOS</c> (HTTP 200) ou <c>NENHUM_DOCUMENTO_LOCALIZADO</c> (HTTP 400).</param>
/// <param name="LoteDFe">
/// Documentos retornados, em ordem crescente de NSU. Vazio com status <c>NENHUM_DOCUMENTO_LOCALIZADO</c>.
/// </param>
/// <param name="Alertas"><c>LoteDFe[].Alertas</c>. Vazio quando o atributo está ausente no JSON.</param>
/// <param name="Erros"><c>Erros[]</c>. Vazio quando o atributo está ausente no JSON.</param>
/// <param name="TipoAmbiente"><c>TipoAmbiente</c>: produção ou homologação.</param>
/// <param name="VersaoAplicativo"><c>VersaoAplicativo</c>, identificação do ciclo de publicação no log e nas validações.</param>
/// <param name="DataHoraProcessamento"><c>DataHoraProcessamento</c>, RFC3339 com offset.</param>
public sealed record RespostaDFe(
    StatusProcessamentoDFe Status,
    IReadOnlyList<DistribuicaoNSU> LoteDFe,
    IReadOnlyList<MensagemProcessamento> Alertas,
    IReadOnlyList<MensagemProcessamento> Erros,
    TipoAmbienteDFe? TipoAmbiente,
    string? VersaoAplicativo,
    DateTimeOffset? DataHoraProcessamento)
{
    /// <summary>
    /// <c>true</c> quando o pull não trouxe documentos, ou seja, o cursor já está alinhado com o momento da compilação.
    /// </summary>
    public bool EmDia => Status == StatusProcessamentoDFe.NenhumDocumentoLocalizado;

    /// <summary>
    /// Maior NSU presente no lote. 0 quando o lote vem vazio.
    /// </summary>
    public long MaiorNsu => LoteDFe.Count == 0 ? 0 : LoteDFe.Max(d => d.Nsu);
}
