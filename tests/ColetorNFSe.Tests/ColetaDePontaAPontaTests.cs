/*
 * End-to-end test that starts the stub backend and a stub ADN, then prepares a base folder with
 * migrations and a stored session. It then runs the real program over that folder and talks to it
 * through typed request messages. The test imports certificates (wrong password, a CNPJ with no
 * notes, then a valid one) and waits for the background worker to bring the client to EmDia. It
 * then checks notes, competences, events and XML files on disk, exports a zip and exercises pause,
 * force and resume. The Programa collection keeps it from running in parallel with other tests in
 * that collection.
 */
using System.IO.Compression;
using System.Text.Json;
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Tests;

[Collection("Programa")]
public class ColetaDePontaAPontaTests
{
    private const string CnpjComNotas = "11222333000181";
    private const string ChaveCancelada = "35503081211222333000181000000000000126010000000011";

    [Fact]
    public async Task Importa_coleta_e_lista_pelo_programa()
    {
        using var servidor = StubEmExecucao.Servidor();
        using var adn = StubEmExecucao.Adn();
        await servidor.DefinirPlanoAsync(10);
        var pasta = Directory.CreateTempSubdirectory("coletor-e2e-").FullName;
        // The environment is disposed before the program starts. Because the folder was passed in,
        // it stays on disk with the migrated database and the session, and its SQLite pools are
        // already cleared.
        using (var ambiente = new AmbienteDeTeste(pasta: pasta))
        {
            await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
            await Sessao.GuardarAsync(ambiente);
        }

        // Double underscores are the .NET configuration separator in environment variables. A zero
        // page interval removes the wait between ADN pages.
        using var programa = new ProgramaEmExecucao(pasta, new Dictionary<string, string>
        {
            ["Coletor__Servidor__BaseUrl"] = servidor.Url + "/v1",
            ["Coletor__Adn__BaseUrl"] = adn.Url + "/",
            ["Coletor__Engine__IntervaloEntrePaginasMs"] = "0",
        });
        using var certificado = CertificadosDeTeste.Criar(CnpjComNotas);
        using var semNotas = CertificadosDeTeste.Criar("12345678000190");
        // Both certificates are removed from the store when the test ends, whichever imports
        // succeeded.
        using var instalados = new CertificadosInstalados(certificado, semNotas);
        var pfx = Convert.ToBase64String(CertificadosDeTeste.Pfx(certificado, "senha-do-pfx"));

        // Dados asserts ok, so both refusals arrive as successful replies. A wrong password
        // carries a generic reason, and a CNPJ with no notes at the ADN carries motivo
        // SemNotasNoAdn.
        var senhaErrada = await programa.EnviarAsync("ImportarCertificado", new { pfxBase64 = pfx, senha = "errada", cnpj = CnpjComNotas });
        Assert.Equal("Não foi possível importar o certificado. Verifique o arquivo e a senha.", Dados(senhaErrada).GetProperty("motivoGenerico").GetString());
        var recusa = await programa.EnviarAsync("ImportarCertificado", new { pfxBase64 = Convert.ToBase64String(CertificadosDeTeste.Pfx(semNotas, "s")), senha = "s", cnpj = "12345678000190" });
        Assert.Equal("SemNotasNoAdn", Dados(recusa).GetProperty("motivo").GetString());

        var importado = Dados(await programa.EnviarAsync("ImportarCertificado", new { pfxBase64 = pfx, senha = "senha-do-pfx", cnpj = CnpjComNotas, apelido = "Empresa A" }));
        Assert.True(importado.GetProperty("sucesso").GetBoolean());
        var clienteId = importado.GetProperty("cliente").GetProperty("id").GetInt32();
        // After the import, the detected list shows this thumbprint with jaCadastrado true, and
        // registering it as installed succeeds.
        Assert.Contains(Dados(await programa.EnviarAsync("ListarCertificadosDetectados")).EnumerateArray(),
            c => c.GetProperty("thumbprint").GetString() == certificado.Thumbprint && c.GetProperty("jaCadastrado").GetBoolean());
        Assert.True(Dados(await programa.EnviarAsync("RegistrarCertificadoInstalado", new { thumbprint = certificado.Thumbprint })).GetProperty("sucesso").GetBoolean());

        // O worker coleta o cliente novo no próximo ciclo.
        var limite = DateTime.UtcNow.AddSeconds(90);
        string? estado = null;
        // Polls the dashboard every 500 ms for up to 90 seconds and reads the first client's
        // state. The loop exits as soon as it is EmDia, so the assertion below fails only on
        // timeout.
        while (estado != "EmDia" && DateTime.UtcNow < limite)
        {
            await Task.Delay(500);
            var cliente = Dados(await programa.EnviarAsync("ObterDashboard")).GetProperty("clientes")[0];
            estado = cliente.GetProperty("estado").GetProperty("estado").GetString();
        }
        Assert.Equal("EmDia", estado);

        // Two notes are expected. The one with the cancelled key has situacao Cancelada and papel
        // Emitida, and competences are listed newest first.
        var notas = Dados(await programa.EnviarAsync("ListarNotas", new { clienteId })).EnumerateArray().ToList();
        Assert.Equal(2, notas.Count);
        var cancelada = notas.Single(n => n.GetProperty("chaveAcesso").GetString() == ChaveCancelada);
        Assert.Equal(("Cancelada", "Emitida"), (cancelada.GetProperty("situacao").GetString(), cancelada.GetProperty("papel").GetString()));
        Assert.Equal(["2026-02", "2026-01"], Dados(await programa.EnviarAsync("ListarCompetencias", new { clienteId })).EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(2, Dados(await programa.EnviarAsync("ContarNotasDoCliente", new { clienteId })).GetProperty("qtd").GetInt32());
        Assert.Contains(Dados(await programa.EnviarAsync("ListarEventos", new { desdeId = 0 })).EnumerateArray(),
            e => e.GetProperty("tipo").GetString() == "CertificadoImportado");

        // Files land under xml-saida/<CNPJ>/<competence>/emitidas or tomadas, named by access key,
        // while events go to a separate eventos folder.
        var saida = Path.Combine(pasta, "xml-saida", CnpjComNotas);
        Assert.True(File.Exists(Path.Combine(saida, "2026-01", "emitidas", ChaveCancelada + ".xml")));
        Assert.Single(Directory.GetFiles(Path.Combine(saida, "2026-02", "tomadas")));
        Assert.Single(Directory.GetFiles(Path.Combine(saida, "eventos")));
        // The assertion only requires that opening the 2026-01 folder does not return the "no XMLs
        // yet" message.
        var pastaDoMes = Dados(await programa.EnviarAsync("AbrirPastaCliente", new { clienteId, competencia = "2026-01" }));
        Assert.NotEqual("Ainda não há XMLs deste cliente neste mês.", pastaDoMes.GetProperty("motivoGenerico").GetString());

        // Exporting one key yields a zip with a single entry named after that key. An empty key
        // list is answered with a generic reason asking for a selection.
        var zip = Path.Combine(pasta, "exportadas.zip");
        var exportadas = Dados(await programa.EnviarLinhaAsync(
            JsonSerializer.Serialize(new { tipo = "ExportarNotas", carga = new { clienteId, chaves = new[] { ChaveCancelada } } }), zip));
        Assert.Equal(1, exportadas.GetProperty("exportadas").GetInt32());
        using (var arquivo = ZipFile.OpenRead(zip))
            Assert.Equal(ChaveCancelada + ".xml", Assert.Single(arquivo.Entries).Name);
        var vazia = Dados(await programa.EnviarLinhaAsync(
            JsonSerializer.Serialize(new { tipo = "ExportarNotas", carga = new { clienteId, chaves = Array.Empty<string>() } }), zip + "2"));
        Assert.Equal("Selecione ao menos uma nota para exportar.", vazia.GetProperty("motivoGenerico").GetString());

        // While the client is paused ForcarColeta reports sucesso false, and resuming succeeds.
        // The program must then shut down with exit value 0.
        Assert.True(Dados(await programa.EnviarAsync("PausarCliente", new { clienteId })).GetProperty("sucesso").GetBoolean());
        Assert.False(Dados(await programa.EnviarAsync("ForcarColeta", new { clienteId })).GetProperty("sucesso").GetBoolean());
        Assert.True(Dados(await programa.EnviarAsync("RetomarCliente", new { clienteId })).GetProperty("sucesso").GetBoolean());
        Assert.Equal(0, await programa.EncerrarAsync());
    }

    /// <summary>
    /// Every reply must have ok true, with the whole reply used as the failure message; the payload
    /// under dados is returned.
    /// </summary>
    private static JsonElement Dados(JsonElement resposta)
    {
        Assert.True(resposta.GetProperty("ok").GetBoolean(), resposta.ToString());
        return resposta.GetProperty("dados");
    }
}
