/*
 * Tests the update flow against the real composition. The app version is pinned at 1.2.0, and each
 * test generates a P-256 ECDSA key whose public half feeds the manifest verifier. A downloader
 * counts calls and writes fixed bytes, and an applier only records package paths. The first test
 * serves manifests through the stub server and runs one ColetaWorker pass per case to see what the
 * UI is offered. The second calls ServicoDeAtualizacao.AplicarAsync directly and checks that the
 * downloaded bytes must match the signed SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ColetorNFSe.App.Worker;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;
using ColetorNFSe.Infrastructure.Atualizacao;
using Microsoft.Extensions.DependencyInjection;

namespace ColetorNFSe.Tests;

public class AtualizacaoTests
{
    private sealed class VersaoFixa : IVersaoDoApp
    {
        public string Atual => "1.2.0";
    }

    private sealed class BaixadorQueConta : IBaixadorDePacote
    {
        public static readonly byte[] Conteudo = Encoding.UTF8.GetBytes("pacote de teste");

        public int Downloads { get; private set; }

        public Task BaixarAsync(Uri url, string caminhoDestino, CancellationToken ct = default)
        {
            Downloads++;
            return File.WriteAllBytesAsync(caminhoDestino, Conteudo, ct);
        }
    }

    private sealed class AplicadorQueGuarda : IAplicadorDeAtualizacao
    {
        public List<string> Pacotes { get; } = [];

        public Task AplicarEReiniciarAsync(string caminhoDoPacote, CancellationToken ct = default)
        {
            Pacotes.Add(caminhoDoPacote);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The signed text lists version, channel, url, sha256 and the mandatory flag in a fixed order,
    /// with channel estavel and obrigatoria=false hard-coded. Manifests built in these tests must
    /// use those same two values, and the same key, for the signature to check out.
    /// </summary>
    private static string Assinar(ECDsa chave, string versao, string url, string sha256) =>
        Convert.ToBase64String(chave.SignData(
            Encoding.UTF8.GetBytes($"coletor-nfse-update-v1\nversao={versao}\ncanal=estavel\nurl={url}\nsha256={sha256}\nobrigatoria=false"),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>A composição real com a versão 1.2.0, a chave e o baixador do teste, já atrás da licença.</summary>
    private static async Task<AmbienteDeTeste> AmbienteAsync(
        ECDsa chave, BaixadorQueConta baixador, IDictionary<string, string?>? configuracao = null, AplicadorQueGuarda? aplicador = null)
    {
        // The substitutes register the fixed version, the counting downloader and a verifier built
        // from the PEM of this key's public part. The recording applier is registered only when
        // the caller passes one.
        var ambiente = new AmbienteDeTeste(configuracao, servicos =>
        {
            servicos
                .AddSingleton<IVersaoDoApp, VersaoFixa>()
                .AddSingleton<IBaixadorDePacote>(baixador)
                .AddSingleton<IVerificadorDeAssinaturaDoManifesto>(sp =>
                    new VerificadorEcdsaDoManifesto(chave.ExportSubjectPublicKeyInfoPem(), "", sp.GetRequiredService<ILocalLogger>()));
            if (aplicador is not null)
                servicos.AddSingleton<IAplicadorDeAtualizacao>(aplicador);
        });
        // The schema is created first and then a session is stored, which is what puts the
        // environment behind the licence.
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        await Sessao.GuardarAsync(ambiente);
        return ambiente;
    }

    [Fact]
    public async Task So_um_manifesto_assinado_de_versao_mais_nova_por_https_e_oferecido()
    {
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var outraChave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The stub server reads manifests from this folder through --manifestos, and its URL plus
        // /v1 becomes the client's BaseUrl.
        var manifestos = Directory.CreateTempSubdirectory("coletor-manifestos-").FullName;
        using var servidor = StubEmExecucao.Servidor("--manifestos", manifestos);
        var baixador = new BaixadorQueConta();
        using var ambiente = await AmbienteAsync(chave, baixador,
            new Dictionary<string, string?> { ["Coletor:Servidor:BaseUrl"] = servidor.Url + "/v1" });

        async Task<AtualizacaoUi?> VerificarAsync(string versao, string url, ECDsa assinante)
        {
            // The hash is 64 'a' characters. It is signed but never compared with package bytes
            // here, since the test ends by asserting that nothing was downloaded.
            var sha = new string('a', 64);
            File.WriteAllText(Path.Combine(manifestos, "estavel.json"), JsonSerializer.Serialize(new
            {
                versao, canal = "estavel", url, sha256 = sha, assinatura = Assinar(assinante, versao, url, sha), obrigatoria = false,
            }));
            // Clearing the offered update before each run makes ObterAtualizacaoAsync reflect only
            // this pass, not a manifest accepted in an earlier case.
            ambiente.Get<EstadoDaAtualizacao>().Disponivel = null;
            // A fresh ColetaWorker is built from the provider and runs its steps once; the
            // assertions show that this pass fetches and judges the manifest.
            await ActivatorUtilities.CreateInstance<ColetaWorker>(ambiente.Servicos).ExecutarPassosAsync(CancellationToken.None);
            return await ambiente.Get<IUiGateway>().ObterAtualizacaoAsync();
        }

        // Case by case: 1.3.0 signed with the test key over https is offered. 1.2.0 equals the
        // current version and is not offered. 1.4.0 signed with the other key fails verification,
        // and 1.4.0 over http is refused.
        Assert.Equal("1.3.0", (await VerificarAsync("1.3.0", "https://pacotes.example/ColetorNFSe-1.3.0-full.nupkg", chave))?.Versao);

        Assert.Null(await VerificarAsync("1.2.0", "https://pacotes.example/ColetorNFSe-1.2.0-full.nupkg", chave));
        Assert.Null(await VerificarAsync("1.4.0", "https://pacotes.example/ColetorNFSe-1.4.0-full.nupkg", outraChave));
        Assert.Null(await VerificarAsync("1.4.0", "http://pacotes.example/ColetorNFSe-1.4.0-full.nupkg", chave));
        // Exactly the three refused cases leave an AtualizacaoRecusada UI event, and no case
        // triggers a download, so the decision to offer is taken before any package is fetched.
        var recusas = await ambiente.Get<IEventoUiRepository>().ListarRecentesAsync(0, 50);
        Assert.Equal(3, recusas.Count(e => e.Tipo == "AtualizacaoRecusada"));
        Assert.Equal(0, baixador.Downloads);
    }

    [Fact]
    public async Task Aplicar_so_entrega_ao_instalador_o_pacote_que_confere_com_o_sha256_assinado()
    {
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var aplicador = new AplicadorQueGuarda();
        using var ambiente = await AmbienteAsync(chave, new BaixadorQueConta(), aplicador: aplicador);
        // The service is created with Authenticode checking off, so the outcome here turns on the
        // SHA-256 comparison.
        using var servico = ActivatorUtilities.CreateInstance<ServicoDeAtualizacao>(ambiente.Servicos, ModoAuthenticode.Desligado);

        ManifestoDeAtualizacao Manifesto(string sha256)
        {
            const string versao = "1.3.0", url = "https://pacotes.example/ColetorNFSe-1.3.0-full.nupkg";
            return new(versao, "estavel", url, sha256, Assinar(chave, versao, url, sha256), false);
        }

        // With the 'a' hash the downloaded bytes cannot match. AplicarAsync fails, the applier
        // receives no path, and exactly one refusal event is logged.
        Assert.False((await servico.AplicarAsync(Manifesto(new string('a', 64)))).Ok);
        Assert.Empty(aplicador.Pacotes);
        Assert.Single(await ambiente.Get<IEventoUiRepository>().ListarRecentesAsync(0, 50), e => e.Tipo == "AtualizacaoRecusada");

        // With the lower-case hex SHA-256 of the fixed content, the call succeeds and the single
        // path handed to the applier holds exactly those bytes.
        Assert.True((await servico.AplicarAsync(Manifesto(Convert.ToHexStringLower(SHA256.HashData(BaixadorQueConta.Conteudo))))).Ok);
        Assert.Equal(BaixadorQueConta.Conteudo, File.ReadAllBytes(Assert.Single(aplicador.Pacotes)));
    }
}
