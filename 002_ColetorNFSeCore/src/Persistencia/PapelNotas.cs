namespace ColetorNFSe.Core.Persistencia;

using static ColetorNFSe.Core.Coleta.LayoutPastaSaida;

public static class PapelNotas
{
    /// <summary>
    /// Deriva o papel do cliente numa nota, comparando o CNPJ do cliente com os do emitente e do tomador.
    /// Retorna <see cref="PapelNota.Desconhecido"/> quando o documento do cliente não tem dígitos ou não
    /// casa com nenhum dos dois lados.
    /// </summary>
    public static PapelNota Derivar(string? clienteCnpj, string? cnpjEmitente, string? cnpjTomador)
    {
        // Formatting is ignored on both sides, so "12.345.678/0001-90" and "12345678000190" match;
        // only the digit sequences are compared.
        var clienteDigitos = SoDigitos(clienteCnpj);
        // Without this guard a client with no digits would match any emitter or taker document
        // that also has no digits.
        if (clienteDigitos.Length == 0) return PapelNota.Desconhecido;

        // Emitter is checked before taker, so a self-issued note where both documents match always
        // comes back as Emitida.
        if (Coincide(cnpjEmitente, clienteDigitos)) return PapelNota.Emitida;
        if (Coincide(cnpjTomador, clienteDigitos)) return PapelNota.Tomada;
        return PapelNota.Desconhecido;
    }

    private static bool Coincide(string? documento, string clienteDigitos)
        => documento is not null && SoDigitos(documento) == clienteDigitos;
}
