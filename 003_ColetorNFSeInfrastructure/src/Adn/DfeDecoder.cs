/*
 * Decodes an ArquivoXml field in stages: it strips whitespace, decodes the Base64, checks the GZip
 * header, and decompresses to the raw XML bytes. A failure at any stage surfaces as
 * DfeDecodeException, with the underlying exception kept as inner where one exists.
 */
using System.IO.Compression;
using ColetorNFSe.Core.Adn;

namespace ColetorNFSe.Infrastructure.Adn;

/// <summary>Base64 → gunzip → bytes do XML do campo <c>ArquivoXml</c>.</summary>
public sealed class DfeDecoder : IDfeDecoder
{
    public byte[] Decodificar(string arquivoXmlBase64)
    {
        if (string.IsNullOrWhiteSpace(arquivoXmlBase64))
            throw new DfeDecodeException("ArquivoXml vazio.");

        byte[] compactado;
        // Whitespace is removed first, so Base64 that arrives line-wrapped still decodes.
        try { compactado = Convert.FromBase64String(RemoverEspacos(arquivoXmlBase64)); }
        catch (FormatException ex) { throw new DfeDecodeException("Base64 inválido no ArquivoXml.", ex); }

        // Magic bytes do GZip — sanity check antes de tentar descompactar.
        if (compactado.Length < 2 || compactado[0] != 0x1F || compactado[1] != 0x8B)
            throw new DfeDecodeException("ArquivoXml não é um GZip válido (magic 1f8b ausente).");

        // A truncated or corrupt stream raises InvalidDataException during CopyTo.
        try
        {
            using var entrada = new MemoryStream(compactado);
            using var gzip = new GZipStream(entrada, CompressionMode.Decompress);
            using var saida = new MemoryStream();
            gzip.CopyTo(saida);
            return saida.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw new DfeDecodeException("Falha ao descomprimir o GZip do ArquivoXml.", ex);
        }
    }

    // Remove todo caractere para o qual char.IsWhiteSpace é verdadeiro antes de decodificar.
    private static string RemoverEspacos(string s)
    {
        // The buffer is sized to the input and n counts the characters kept; for example, "QU
        // Jj\n" keeps 4 of 6.
        var buffer = new char[s.Length];
        int n = 0;
        foreach (var c in s)
        {
            if (!char.IsWhiteSpace(c))
                buffer[n++] = c;
        }
        return new string(buffer, 0, n);
    }
}
