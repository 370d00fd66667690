using System;
using System.Globalization;

namespace ColetorNFSe.Core.Atualizacao;

/// <summary>
/// Versão do aplicativo com até quatro segmentos numéricos separados por ponto, lidos em cultura
/// invariante e comparados segmento a segmento.
/// </summary>
public readonly record struct VersaoDoApp : IComparable<VersaoDoApp>, IEquatable<VersaoDoApp>
{
    /// <summary>
    /// Texts with more dots than this allows, such as "1.2.3.4.5", are rejected.
    /// </summary>
    private const int MaximoDeSegmentos = 4;

    private readonly int _a;

    private readonly int _b;

    private readonly int _c;

    private readonly int _d;

    private VersaoDoApp(int a, int b, int c, int d)
    {
        _a = a;
        _b = b;
        _c = c;
        _d = d;
    }

    /// <summary>
    /// Analisa o texto de versão ou lança <see cref="FormatException"/> quando ele não é válido.
    /// </summary>
    public static VersaoDoApp Analisar(string texto)
    {
        if (!TentarAnalisar(texto, out var versao))
            throw new FormatException($"Versão em formato inesperado: '{texto}'.");
        return versao;
    }

    public static bool TentarAnalisar(string texto, out VersaoDoApp versao)
    {
        // Set before any early return so the out value is the zero version whenever parsing fails.
        versao = default;
        if (string.IsNullOrWhiteSpace(texto))
            return false;

        var segmentos = texto.Split('.');
        if (segmentos.Length > MaximoDeSegmentos || segmentos.Length == 0)
            return false;

        // Slots beyond the parsed segments stay zero, so "3" becomes 3.0.0.0.
        var numeros = new int[MaximoDeSegmentos];
        for (var i = 0; i < segmentos.Length; i++)
        {
            // NumberStyles.None accepts digits only, so signs, spaces and empty segments like
            // "1..2" fail, as do values above int.MaxValue, and the whole text is refused.
            if (!int.TryParse(segmentos[i], NumberStyles.None, CultureInfo.InvariantCulture,
                out var valor))
                return false;
            numeros[i] = valor;
        }

        versao = new VersaoDoApp(numeros[0], numeros[1], numeros[2], numeros[3]);
        return true;
    }

    /// <summary>
    /// Compara as versões segmento a segmento, do primeiro ao último.
    /// </summary>
    public int CompareTo(VersaoDoApp outra)
    {
        // Order is numeric, not textual: 1.10 is greater than 1.9 because 10 exceeds 9 at the
        // second segment.
        var comparado = _a.CompareTo(outra._a);
        if (comparado != 0) return comparado;
        comparado = _b.CompareTo(outra._b);
        if (comparado != 0) return comparado;
        comparado = _c.CompareTo(outra._c);
        if (comparado != 0) return comparado;
        return _d.CompareTo(outra._d);
    }

    public static bool operator <(VersaoDoApp esquerda, VersaoDoApp direita) =>
        esquerda.CompareTo(direita) < 0;

    public static bool operator >(VersaoDoApp esquerda, VersaoDoApp direita) =>
        esquerda.CompareTo(direita) > 0;

    public static bool operator <=(VersaoDoApp esquerda, VersaoDoApp direita) =>
        esquerda.CompareTo(direita) <= 0;

    public static bool operator >=(VersaoDoApp esquerda, VersaoDoApp direita) =>
        esquerda.CompareTo(direita) >= 0;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{_a}.{_b}.{_c}.{_d}");
}
