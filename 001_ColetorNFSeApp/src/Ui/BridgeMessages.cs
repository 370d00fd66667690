/*
 * Immutable records pairing a client id with a Competencia string or a list of keys.
 */
using System.Collections.Generic;

namespace ColetorNFSe.App.Ui;

public sealed record AbrirPastaClienteCarga(int ClienteId, string Competencia);
public sealed record ExportarNotasCarga(int ClienteId, IReadOnlyList<string> Chaves);
