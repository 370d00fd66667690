// Substituto, fora do Windows, do registro HKCU (Microsoft.Win32.Registry) usado pelo
// AutostartRegistrar. Só entra no build quando o SO não é Windows. As chaves e os valores de
// texto de HKCU ficam num arquivo JSON na pasta do perfil do usuário, então o que uma execução
// grava a próxima lê.
using System.Text.Json;

namespace Microsoft.Win32;

internal enum RegistryValueKind
{
    String = 1,
}

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new(string.Empty);
}

internal sealed class RegistryKey : IDisposable
{
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".coletornfse", "hkcu.json");

    private static readonly object Trava = new();

    private readonly string _caminho;

    internal RegistryKey(string caminho) => _caminho = caminho;

    /// <summary>
    /// writable is ignored here; in the real registry, a key opened read-only throws
    /// UnauthorizedAccessException on SetValue.
    /// </summary>
    public RegistryKey? OpenSubKey(string nome, bool writable = false)
    {
        var caminho = Combinar(nome);
        lock (Trava)
            return Ler().ContainsKey(caminho) ? new RegistryKey(caminho) : null;
    }

    public RegistryKey CreateSubKey(string nome, bool writable)
    {
        var caminho = Combinar(nome);
        lock (Trava)
        {
            var chaves = Ler();
            if (!chaves.ContainsKey(caminho))
            {
                chaves[caminho] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Gravar(chaves);
            }
        }
        return new RegistryKey(caminho);
    }

    public object? GetValue(string nome)
    {
        lock (Trava)
            return Ler().TryGetValue(_caminho, out var valores) && valores.TryGetValue(nome, out var valor) ? valor : null;
    }

    public void SetValue(string nome, object valor, RegistryValueKind tipo)
    {
        lock (Trava)
        {
            var chaves = Ler();
            if (!chaves.TryGetValue(_caminho, out var valores))
                chaves[_caminho] = valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any value is stored as its ToString text whatever the kind, whereas the real
            // registry keeps the typed value.
            valores[nome] = valor.ToString()!;
            Gravar(chaves);
        }
    }

    public void DeleteValue(string nome, bool throwOnMissingValue)
    {
        lock (Trava)
        {
            var chaves = Ler();
            if (chaves.TryGetValue(_caminho, out var valores) && valores.Remove(nome))
                Gravar(chaves);
            else if (throwOnMissingValue)
                throw new ArgumentException($"Valor '{nome}' inexistente.", nameof(nome));
        }
    }

    /// <summary>
    /// Does nothing here; the real RegistryKey closes its registry handle.
    /// </summary>
    public void Dispose() { }

    private string Combinar(string nome) =>
        (_caminho.Length == 0 ? nome : _caminho + "\\" + nome).ToUpperInvariant();

    private static Dictionary<string, Dictionary<string, string>> Ler()
    {
        if (!File.Exists(Arquivo))
            return new Dictionary<string, Dictionary<string, string>>();
        var lido = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Arquivo));
        return (lido ?? new()).ToDictionary(
            par => par.Key, par => new Dictionary<string, string>(par.Value, StringComparer.OrdinalIgnoreCase));
    }

    private static void Gravar(Dictionary<string, Dictionary<string, string>> chaves)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(chaves));
    }
}
