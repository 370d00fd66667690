namespace ColetorNFSe.Core.Coleta;

/// <summary>
/// O resultado de sondar, por mutex, se um certificado cujo CNPJ o <see cref="Lotes.RoteadorAdn"/>
/// não reconheceu tem notas no ADN Sistema Nacional (Núcleo.md §2).
/// Há notas → o CNPJ vira um cliente criado pelo coletor. Não há → o certificado é guardado no
/// cadastro, sem virar cliente (uma contabilidade pode ter dezenas de certificados seus ali — ela
/// nunca viu nota NFS-e; cada certificado que virasse cliente repetiria a sondagem toda semana).
/// Falhou antes da resposta do ADN → não clicar em nada: sondar vale o orçamento em lote, e a
/// próxima sondagem, na rodada semanal, repete a consulta.
/// </summary>
public enum ResultadoDaSondagem
{
    /// <summary>
    /// Only this result turns the CNPJ into a client created by the collector; the certificate is
    /// otherwise just stored in the registry.
    /// </summary>
    TemNotas,
    SemNotas,
    /// <summary>
    /// Means the call failed before ADN answered: change nothing, because the next weekly probe
    /// repeats the query.
    /// </summary>
    NaoFoiPossivelVerificar
}

/// <summary>
/// A sondagem única do Núcleo.md §2, extraída como porta lateral do
/// <see cref="Lotes.RoteadorAdn"/> — pura como o roteador: uma consulta de DF-e por mutex (ciclo
/// de sondagem dedicado; o que ultrapassa o teto do orçamento de uma hora cheia de UTC
/// enfileira-se na próxima) a partir do NSU zero. O ADN responde com a primeira nota do certificado, se houver — o
/// bastante para saber; consultas de paginação respeitam o orçamento em lote como as da coleta.
/// </summary>
public interface ISondadorDeNfse
{
    /// <summary>
    /// One DF-e query from NSU zero is enough, since ADN returns the certificate's first note if
    /// there is one. Probing spends the batch budget like a normal collection.
    /// </summary>
    public Task<ResultadoDaSondagem> SondarAsync(string thumbprint, string cnpj, CancellationToken ct);
}
