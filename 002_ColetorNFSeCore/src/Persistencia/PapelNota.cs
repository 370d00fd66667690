namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Papel do cliente em uma NFS-e:
/// <list type="bullet">
/// <item><description><c>Emitida</c> — cliente é o emitente.</description></item>
/// <item><description><c>Tomada</c> — cliente é o tomador.</description></item>
/// <item><description><c>Desconhecido</c> — o documento do cliente não casa com nenhum dos dois lados.</description></item>
/// </list>
/// Desconhecido keeps a note whose role could not be set apart from emitted and received ones.
/// </summary>
public enum PapelNota
{
    Emitida,
    Tomada,
    Desconhecido
}
