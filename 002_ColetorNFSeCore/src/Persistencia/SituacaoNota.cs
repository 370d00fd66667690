/*
 * Lists the three situations a note can have: active, cancelled or replaced.
 */
namespace ColetorNFSe.Core.Persistencia;

public enum SituacaoNota
{
    Ativa,
    Cancelada,
    Substituida
}
