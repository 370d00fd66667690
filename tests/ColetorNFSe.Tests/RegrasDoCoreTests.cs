/*
 * Unit tests for pure core rules: numeric comparison of app versions, checks on the output root
 * and month folder names, deriving a note's role from CNPJs, and latency histogram bucketing with
 * an approximate median.
 */
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Tests;

public class RegrasDoCoreTests
{
    [Fact]
    public void VersaoDoApp_compara_por_numero_e_recusa_formato_invalido()
    {
        Assert.True(VersaoDoApp.Analisar("1.10") > VersaoDoApp.Analisar("1.9"));
        Assert.Equal(VersaoDoApp.Analisar("2.0.0.0"), VersaoDoApp.Analisar("2"));
        Assert.False(VersaoDoApp.TentarAnalisar("1.2.3.4.5", out _));
        Assert.False(VersaoDoApp.TentarAnalisar("1..2", out _));
        Assert.Throws<FormatException>(() => VersaoDoApp.Analisar("v1"));
    }

    [Fact]
    public void LayoutPastaSaida_valida_raiz_e_competencia()
    {
        Assert.False(LayoutPastaSaida.ValidarRaiz("  ").Ok);
        // An over-long root is refused; a valid root has its surrounding spaces trimmed.
        Assert.False(LayoutPastaSaida.ValidarRaiz("/" + new string('a', 200)).Ok);
        var ok = LayoutPastaSaida.ValidarRaiz(" /tmp/saida ");
        Assert.True(ok.Ok);
        Assert.Equal("/tmp/saida", ok.Normalizada);

        Assert.True(LayoutPastaSaida.EhCompetenciaValida("2026-01"));
        // The month folder must be a four-digit year, a hyphen and a two-digit month; a one-digit
        // month or a path like "../" fails.
        Assert.False(LayoutPastaSaida.EhCompetenciaValida("2026-1"));
        Assert.False(LayoutPastaSaida.EhCompetenciaValida("../2026"));
        Assert.Equal(Path.Combine("2026-01", "tomadas"), LayoutPastaSaida.SubPastaDaNota("2026-01", PapelNota.Tomada));
    }

    [Fact]
    public void PapelNotas_deriva_papel_ignorando_formatacao()
    {
        // CNPJ formatting is ignored when comparing; empty values, or a value that matches
        // nothing, give Desconhecido.
        Assert.Equal(PapelNota.Emitida, PapelNotas.Derivar("12.345.678/0001-90", "12345678000190", "12345678000190"));
        Assert.Equal(PapelNota.Tomada, PapelNotas.Derivar("12345678000190", "99999999000199", "12.345.678/0001-90"));
        Assert.Equal(PapelNota.Desconhecido, PapelNotas.Derivar("", "", ""));
        Assert.Equal(PapelNota.Desconhecido, PapelNotas.Derivar("12345678000190", null, "1"));
    }

    [Fact]
    public void HistogramaDeLatencia_bucket_e_mediana()
    {
        // 25.4 ms lands in the 50 bucket, so a value goes to the next bucket bound up; five
        // minutes lands in 60000. For the median, counts 1, 1 and 3 make 5 samples, and the third
        // falls in bucket 100; all-zero counts give null.
        Assert.Equal(50, HistogramaDeLatencia.BucketDe(TimeSpan.FromMilliseconds(25.4)));
        Assert.Equal(60000, HistogramaDeLatencia.BucketDe(TimeSpan.FromMinutes(5)));
        Assert.Equal(100, HistogramaDeLatencia.P50Aproximado(new Dictionary<int, long> { [25] = 1, [50] = 1, [100] = 3 }));
        Assert.Null(HistogramaDeLatencia.P50Aproximado(new Dictionary<int, long> { [25] = 0 }));
    }
}
