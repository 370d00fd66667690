/*
 * Starts a stub web app under "dotnet" on a loopback port chosen at start-up and takes its address
 * from the first line it prints; Servidor and Adn choose which stub assembly runs.
 * DefinirPlanoAsync sets the plan through the stub's test endpoint. Sessao stores a ready session
 * in the licence repository and loads it into SessaoDoServidor, so tests are logged in without
 * calling login.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Infrastructure.Servidor;

namespace ColetorNFSe.Tests;

/// <summary>Um stub de stubs/ num processo próprio, numa porta livre de loopback.</summary>
internal sealed class StubEmExecucao : IDisposable
{
    private readonly Process _processo;

    public StubEmExecucao(string assembly, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 lets the OS choose a free port; extra arguments follow the URL options.
        foreach (var argumento in new[] { Path.Combine(AppContext.BaseDirectory, assembly + ".dll"), "--urls", "http://127.0.0.1:0" }.Concat(argumentos))
            inicio.ArgumentList.Add(argumento);
        _processo = Process.Start(inicio)!;
        // Construction blocks until the first stdout line arrives, for up to 60 seconds; the URL
        // is the text after that line's last space.
        var linha = _processo.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult()!;
        Url = linha[(linha.LastIndexOf(' ') + 1)..];
    }

    public string Url { get; }

    public static StubEmExecucao Servidor(params string[] argumentos) => new("ColetorNFSe.Stubs.Servidor", argumentos);

    public static StubEmExecucao Adn() => new("ColetorNFSe.Stubs.Adn");

    /// <summary>A chamada própria do teste que dá vagas ao plano da conta.</summary>
    public async Task DefinirPlanoAsync(int limite)
    {
        using var http = new HttpClient();
        (await http.PutAsJsonAsync($"{Url}/v1/teste/plano", new { nome = "Plano de teste", limiteDeClientes = limite })).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _processo.Kill(entireProcessTree: true);
        _processo.Dispose();
    }
}

internal static class Sessao
{
    /// <summary>Começa atrás da licença: guarda uma sessão pelo repositório de licença e a carrega.</summary>
    public static async Task GuardarAsync(AmbienteDeTeste ambiente)
    {
        var repositorio = ambiente.Get<ILicencaRepository>();
        var licenca = await repositorio.ObterOuCriarAsync();
        var agora = DateTimeOffset.UtcNow;
        // Saves a copy of the record with an e-mail, tokens valid for one hour and a heartbeat
        // time of now; InicializarAsync runs afterwards so the live session picks it up.
        await repositorio.SalvarAsync(licenca with
        {
            Email = "contador@escritorio.example",
            AccessToken = "access-de-teste",
            AccessExpiraEm = agora.AddHours(1),
            RefreshToken = "refresh-de-teste",
            UltimoHeartbeatOk = agora,
        });
        await ambiente.Get<SessaoDoServidor>().InicializarAsync(CancellationToken.None);
    }
}
