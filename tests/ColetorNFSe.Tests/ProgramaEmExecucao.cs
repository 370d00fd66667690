/*
 * Runs the app's compiled DLL under "dotnet" as a child process and drives it over redirected
 * standard input and output, so tests can exercise the real program end to end. Each request is
 * one JSON line, optionally followed by extra answer lines, and each reply is exactly one output
 * line read with a 60-second timeout. EncerrarAsync closes the input and waits for the exit code.
 * AutostartDoUsuario snapshots the current-user Run registry value when it is built and puts it
 * back, or deletes it, when disposed, so a test's autostart changes don't outlive it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace ColetorNFSe.Tests;

/// <summary>O programa de verdade (ColetorNFSe.App) num processo, falando pelo console do painel.</summary>
internal sealed class ProgramaEmExecucao : IDisposable
{
    private readonly Process _processo;
    /// <summary>
    /// Built by the field initializer, so the registry snapshot is taken before the constructor
    /// starts the process.
    /// </summary>
    private readonly AutostartDoUsuario _autostart = new();

    public ProgramaEmExecucao(string pastaBase, IDictionary<string, string>? ambiente = null)
    {
        var inicio = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ColetorNFSe.App.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Points the program's data and logs at the test folder and turns autostart off; caller
        // entries are applied afterwards and can replace either.
        inicio.Environment["Coletor__Paths__BaseDirectory"] = pastaBase;
        inicio.Environment["Coletor__Bootstrap__AutostartHabilitado"] = "false";
        foreach (var (chave, valor) in ambiente ?? new Dictionary<string, string>())
            inicio.Environment[chave] = valor;
        _processo = Process.Start(inicio)!;
        // Standard error is drained in the background and its lines ignored, so a full stderr pipe
        // cannot stall the child and only stdout is read as replies.
        _processo.ErrorDataReceived += (_, _) => { };
        _processo.BeginErrorReadLine();
    }

    /// <summary>
    /// The correlation reuses the type name, e.g. EnviarAsync("ObterDashboard") sends tipo and
    /// correlacao both "ObterDashboard" with a null carga.
    /// </summary>
    public Task<JsonElement> EnviarAsync(string tipo, object? carga = null) =>
        EnviarLinhaAsync(JsonSerializer.Serialize(new { tipo, correlacao = tipo, carga }));

    public async Task<JsonElement> EnviarLinhaAsync(string linha, params string[] respostasDeDialogo)
    {
        await _processo.StandardInput.WriteLineAsync(linha);
        // Answer lines are written right after the request and before the reply is read; the tests
        // use them to answer the folder dialog.
        foreach (var resposta in respostasDeDialogo)
            await _processo.StandardInput.WriteLineAsync(resposta);
        await _processo.StandardInput.FlushAsync();
        // Exactly one line is read per request; end of stream becomes an
        // InvalidOperationException, and no reply within 60 seconds becomes a TimeoutException.
        var saida = await _processo.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return JsonDocument.Parse(saida ?? throw new InvalidOperationException("O programa fechou a saída.")).RootElement;
    }

    /// <summary>Fecha a entrada (fim do painel) e espera o programa sair; devolve o código de saída.</summary>
    public async Task<int> EncerrarAsync()
    {
        // Closing stdin is end of input for the program; the tests expect it to exit with code 0
        // on that.
        _processo.StandardInput.Close();
        await _processo.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return _processo.ExitCode;
    }

    public void Dispose()
    {
        // Kills the whole tree only if the program is still running, e.g. when a test failed
        // before EncerrarAsync.
        if (!_processo.HasExited)
            _processo.Kill(entireProcessTree: true);
        _processo.Dispose();
        _autostart.Dispose();
    }
}

/// <summary>Lê o valor de autostart do usuário (HKCU Run) e o põe de volta no fim do teste.</summary>
internal sealed class AutostartDoUsuario : IDisposable
{
    private const string CaminhoDaChave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NomeDoValor = "ColetorNFSe";

    private readonly object? _valor;

    public AutostartDoUsuario()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave);
        _valor = chave?.GetValue(NomeDoValor);
    }

    public void Dispose()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave, writable: true);
        // A saved value is written back as a string; with no saved value, any value the test
        // created is removed and a missing one is ignored.
        if (_valor is not null)
            chave!.SetValue(NomeDoValor, _valor, RegistryValueKind.String);
        else
            chave?.DeleteValue(NomeDoValor, throwOnMissingValue: false);
    }
}
