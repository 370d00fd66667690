/*
 * Immutable record pairing a read-only list of items with two int paging values and a long total.
 */
using System.Collections.Generic;

namespace ColetorNFSe.Core.Servidor;

public sealed record PaginaDe<T>(IReadOnlyList<T> Itens, int Pagina, int Tamanho, long Total);
