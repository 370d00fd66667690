namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Desconhecido keeps a note whose role could not be set apart from emitted and received ones.
/// </summary>
public enum PapelNota
{
    Emitida,
    Tomada,
    Desconhecido
}
