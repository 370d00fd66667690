using ColetorNFSe.Core.Abstractions;
using Microsoft.Win32;

namespace ColetorNFSe.App.Bootstrap;

// Registra/remove o autostart em HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
public sealed class AutostartRegistrar
{
    private const string CaminhoDaChave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NomeDoValor = "ColetorNFSe";

    public const string ArgumentoMinimizado = "--minimizado";

    private readonly ILocalLogger _logger;

    public AutostartRegistrar(ILocalLogger logger)
    {
        _logger = logger;
    }

    // Idempotente. So grava/remove quando o estado atual diverge do desejado.
    public void Sincronizar(bool habilitado)
    {
        // Only a missing write permission is absorbed here; any other registry error reaches the
        // caller.
        try
        {
            if (habilitado)
            {
                Registrar();
            }
            else
            {
                Remover();
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Sem permissao de escrita no Run: o produto continua funcional, so sem autostart.
            _logger.Aviso("Sem permissão para ajustar o autostart em HKCU\\...\\Run.", ex);
        }
    }

    public bool EstaRegistrado()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave, writable: false);
        var valor = chave?.GetValue(NomeDoValor) as string;
        // Matches by containment, not equality, so a value that points at this executable still
        // counts as registered if its quoting or arguments differ.
        return !string.IsNullOrWhiteSpace(valor)
               && valor.Contains(CaminhoDoExecutavel(), StringComparison.OrdinalIgnoreCase);
    }

    private void Registrar()
    {
        // The value quotes the executable path so a path with spaces stays one argument, and adds
        // --minimizado so a start at login can be told apart from one launched by the user.
        var esperado = $"\"{CaminhoDoExecutavel()}\" {ArgumentoMinimizado}";

        using var chave = Registry.CurrentUser.CreateSubKey(CaminhoDaChave, writable: true);
        // Compared ignoring case because Windows paths are case-insensitive; an identical value is
        // left alone, so repeated calls write nothing.
        if (string.Equals(chave.GetValue(NomeDoValor) as string, esperado, StringComparison.OrdinalIgnoreCase))
        {
            return; // ja aponta para o executavel atual; nada a fazer
        }

        chave.SetValue(NomeDoValor, esperado, RegistryValueKind.String);
        _logger.Info("Autostart registrado em HKCU.");
    }

    private void Remover()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(CaminhoDaChave, writable: true);
        // An absent key or absent value both mean nothing to remove, so disabling on a machine
        // that never registered is a no-op.
        if (chave?.GetValue(NomeDoValor) is null)
        {
            return;
        }

        chave.DeleteValue(NomeDoValor, throwOnMissingValue: false);
        _logger.Info("Autostart removido de HKCU.");
    }

    private static string CaminhoDoExecutavel()
    {
        // Environment.ProcessPath e o caminho do executavel em execucao; sem ele, usa o exe
        // na pasta base da aplicacao.
        return Environment.ProcessPath
               ?? Path.Combine(AppContext.BaseDirectory, "ColetorNFSe.exe");
    }
}
