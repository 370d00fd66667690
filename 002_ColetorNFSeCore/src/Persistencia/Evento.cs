/*
 * Immutable positional record with value equality, carrying an event's ids, sequence number, NSU,
 * file path, SHA-256 hash and timestamp.
 */
namespace ColetorNFSe.Core.Persistencia;

public sealed record Evento(
    long Id,
    int ClienteId,
    string ChaveNfseReferenciada,
    string TipoEvento,
    int NumSeq,
    long Nsu,
    string CaminhoArquivo,
    string HashSha256,
    DateTimeOffset BaixadaEm);
