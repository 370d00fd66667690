/*
 * Unit tests for infrastructure rules that need no server: which clients the scheduler picks,
 * parsing of ADN response bodies, decoding of gzip-plus-base64 document payloads, certificate
 * validation and masking of sensitive text. RelogioFixo is a clock frozen at one instant and
 * Compactacao builds payloads in the ADN encoding; both are internal helpers for the test
 * assembly.
 */
using System.IO.Compression;
using System.Text;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Infrastructure.Adn;
using ColetorNFSe.Infrastructure.Certificados;
using ColetorNFSe.Infrastructure.Coleta;
using ColetorNFSe.Infrastructure.Observabilidade;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Tests;

internal sealed class RelogioFixo(DateTimeOffset agora) : IClock
{
    /// <summary>
    /// A get-only property set once, so every read returns the instant given at construction.
    /// </summary>
    public DateTimeOffset UtcNow { get; } = agora;
}

internal static class Compactacao
{
    /// <summary>O campo ArquivoXml do ADN: gzip e depois base64.</summary>
    public static string GzipBase64(byte[] xml)
    {
        using var compactado = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed; disposing it
        // writes the gzip trailer, so ToArray must come after this block.
        using (var gzip = new GZipStream(compactado, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(xml);
        return Convert.ToBase64String(compactado.ToArray());
    }
}

public class RegrasDaInfraestruturaTests
{
    /// <summary>
    /// A fixed instant, so due times built relative to it compare the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Agora = new(2026, 6, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only id, status and next-run time vary; the other fields are zero or null.
    /// </summary>
    private static ColetaEstado Estado(int id, EstadoColeta estado, DateTimeOffset? proxima) =>
        new(id, 0, estado, proxima, null, null, 0, null);

    [Fact]
    public void ColetaScheduler_escolhe_os_devidos_em_ordem_e_respeita_o_teto()
    {
        var scheduler = new ColetaScheduler(Options.Create(new ColetorOptions { Engine = new EngineOptions { MaxClientesPorCiclo = 2 } }));
        var estados = new[]
        {
            Estado(1, EstadoColeta.EmDia, Agora.AddMinutes(-5)),
            Estado(2, EstadoColeta.Drenando, null),            // novo: devido já
            Estado(3, EstadoColeta.EmDia, Agora.AddMinutes(5)), // ainda não
            Estado(4, EstadoColeta.Pausado, Agora.AddMinutes(-50)),
            Estado(5, EstadoColeta.EmDia, null),                // sem agendamento: espera
        };

        // Client 2 (draining, no schedule) comes before client 1 (due five minutes ago); 3 is not
        // due yet, 4 is paused and 5 has no schedule. The second call passes only the paused and
        // unscheduled states, so nothing is chosen.
        Assert.Equal(new[] { 2, 1 }, scheduler.ClientesElegiveis(estados, Agora));
        Assert.Empty(scheduler.ClientesElegiveis(new[] { estados[3], estados[4] }, Agora));
    }

    [Fact]
    public void AdnRespostaParser_le_o_lote_e_recusa_envelope_desconhecido()
    {
        // NSU arrives once as a number and once as a string; MaiorNsu of 9 shows that both forms
        // are read and the highest is kept.
        var corpo = """
            {"StatusProcessamento":"DOCUMENTOS_LOCALIZADOS","TipoAmbiente":"PRODUCAO",
             "LoteDFe":[{"NSU":7,"ChaveAcesso":"123","TipoDocumento":"NFSE","ArquivoXml":"x"},
                        {"NSU":"9","ChaveAcesso":"123","TipoDocumento":"EVENTO","TipoEvento":"CANCELAMENTO","ArquivoXml":"y"}]}
            """;
        var resposta = AdnRespostaParser.Analisar(corpo);
        Assert.Equal(StatusProcessamentoDFe.DocumentosLocalizados, resposta.Status);
        Assert.Equal(9, resposta.MaiorNsu);
        Assert.Equal(TipoDocumentoDFe.Evento, resposta.LoteDFe[1].TipoDocumento);
        Assert.Equal(TipoEventoDFe.Cancelamento, resposta.LoteDFe[1].TipoEvento);
        Assert.Equal(TipoAmbienteDFe.Producao, resposta.TipoAmbiente);

        // A no-documents status counts as up to date, and error codes are still returned.
        var vazio = AdnRespostaParser.Analisar("""{"StatusProcessamento":"NENHUM_DOCUMENTO_LOCALIZADO","Erros":[{"Codigo":"E2220"}]}""");
        Assert.True(vazio.EmDia);
        Assert.Equal("E2220", vazio.Erros[0].Codigo);

        // An unknown status and a non-JSON body both throw AdnRespostaInvalidaException instead of
        // returning a partial result.
        Assert.Throws<AdnRespostaInvalidaException>(() => AdnRespostaParser.Analisar("""{"StatusProcessamento":"OUTRO"}"""));
        Assert.Throws<AdnRespostaInvalidaException>(() => AdnRespostaParser.Analisar("<html>"));
    }

    [Fact]
    public void DfeDecoder_reverte_gzip_base64_e_recusa_o_resto()
    {
        var xml = Encoding.UTF8.GetBytes("<NFSe/>");
        var b64 = Compactacao.GzipBase64(xml);

        var decoder = new DfeDecoder();
        // A CRLF inserted after ten characters must be tolerated, as in wrapped base64.
        Assert.Equal(xml, decoder.Decodificar(b64[..10] + "\r\n" + b64[10..]));
        Assert.Throws<DfeDecodeException>(() => decoder.Decodificar("não é base64"));
        // Valid base64 of bytes that are not gzip must also fail, so the decoder checks the
        // compression and not only the encoding.
        Assert.Throws<DfeDecodeException>(() => decoder.Decodificar(Convert.ToBase64String(xml)));
    }

    [Fact]
    public void CertificadoValidator_aceita_e_cnpj_icp_e_recusa_cada_falha()
    {
        const string cnpj = "12345678000190";
        // The clock uses the real current time because the test certificates are created relative
        // to DateTimeOffset.UtcNow.
        var validator = new CertificadoValidator(new RelogioFixo(DateTimeOffset.UtcNow));

        using var bom = CertificadosDeTeste.Criar(cnpj);
        // A formatted CNPJ matches the certificate's bare digits, and the holder CNPJ comes back
        // unformatted.
        var (falha, info) = validator.Validar(bom, "12.345.678/0001-90");
        Assert.Equal(CertImportFalha.Nenhuma, falha);
        Assert.Equal(cnpj, info!.TitularCnpj);

        Assert.Equal(CertImportFalha.CnpjDivergente, validator.Validar(bom, "99999999000199").Falha);
        // Loading only RawData gives the same certificate with no private key.
        using (var semChave = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(bom.RawData))
            Assert.Equal(CertImportFalha.SemChavePrivada, validator.Validar(semChave).Falha);
        using (var naoIcp = CertificadosDeTeste.Criar(cnpj, icp: false))
            Assert.Equal(CertImportFalha.NaoEhIcpBrasil, validator.Validar(naoIcp).Falha);
        // The validity window ended a day ago, so only the date check should fail.
        using (var vencido = CertificadosDeTeste.Criar(cnpj, DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddDays(-1)))
            Assert.Equal(CertImportFalha.ForaDaValidade, validator.Validar(vencido).Falha);
    }

    [Fact]
    public void SensitiveDataScrubber_mascara_segredos_e_filtra_chaves_de_telemetria()
    {
        var scrubber = new SensitiveDataScrubber();
        // The input holds a password pair, a 40-character hex thumbprint, a formatted CPF and an
        // XML prologue. The assertions show that the password value is gone, the thumbprint keeps
        // its first eight characters before the mask, and the text ends with the XML omission
        // marker.
        var limpo = scrubber.Limpar("senha=abc123 thumb 0123456789ABCDEF0123456789ABCDEF01234567 cpf 123.456.789-09 <?xml version=\"1.0\"?><NFSe>");
        Assert.DoesNotContain("abc123", limpo);
        Assert.Contains("01234567[THUMBPRINT MASCARADO]", limpo);
        Assert.Contains("[CPF MASCARADO]", limpo);
        Assert.EndsWith("[XML FISCAL OMITIDO]", limpo);

        // Only known keys pass and matching is case-sensitive: the upper-case key passes, while
        // its lower-case form, unknown keys and keys carrying a CNPJ fail.
        Assert.True(scrubber.ChaveDeTelemetriaPermitida("LEASE_NEGADO"));
        Assert.False(scrubber.ChaveDeTelemetriaPermitida("CNPJ_12345678000190"));
        Assert.False(scrubber.ChaveDeTelemetriaPermitida("CHAVE_DESCONHECIDA"));
        Assert.False(scrubber.ChaveDeTelemetriaPermitida("lease_negado"));
    }
}
