namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Remove dados sensíveis de textos antes de gravar log local ou registrar na telemetria.
/// Teste obrigatório: proibir log de XML completo, senhas, tokens, chaves de criptografia,
/// conteúdo de PFX e dados fiscais sensíveis não necessários (Núcleo.md §12.7).
/// </summary>
public interface ISensitiveDataScrubber
{
    /// <summary>
    /// Applied to every text before it reaches the local log or telemetry. Callers write only the
    /// returned string, never the input.
    /// </summary>
    string Limpar(string texto);

    /// <summary>
    /// A telemetria é agregada por desenho: tudo que "tira do bolso" a identidade (CNPJ/CPF,
    /// certificado, chaves/tokens) é cortado, e o que sobra vai para uma lista de chaves
    /// permitidas — chave desconhecida é descartada (Núcleo.md §12.7).
    /// </summary>
    public bool ChaveDeTelemetriaPermitida(string chave);
}
