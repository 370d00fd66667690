using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Storage;

/// <summary>
/// Resolve os caminhos da área de trabalho do app (banco, logs, XML de saída) a partir de
/// <see cref="PathsOptions"/>. Se a opção vier sem valor, usa a pasta padrão
/// <c>%LocalAppData%\ColetorNFSe</c> — o app pode ser acionado por uma origem cujo diretório
/// de trabalho não é gravável, então o padrão NUNCA depende do diretório atual.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    /// <summary>Nome da pasta de trabalho, conforme a spec (seção 6.6).</summary>
    public const string NomeDaPastaDoApp = "ColetorNFSe";

    public AppPaths(IOptions<ColetorOptions> options)
    {
        PathsOptions paths = options.Value.Paths;

        // A blank or whitespace option falls back to LocalApplicationData, so the default never
        // depends on the current working directory.
        BaseDirectory = string.IsNullOrWhiteSpace(paths.BaseDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                NomeDaPastaDoApp)
            : Path.GetFullPath(paths.BaseDirectory);

        DatabaseFile = Path.Combine(BaseDirectory, "coletor.db");
        LogsDirectory = Path.Combine(BaseDirectory, "logs");

        // The XML folder is independent of BaseDirectory when configured, and under it only when
        // blank.
        XmlOutputDirectory = string.IsNullOrWhiteSpace(paths.XmlOutputDirectory)
            ? Path.Combine(BaseDirectory, "xml-saida")
            : Path.GetFullPath(paths.XmlOutputDirectory);
    }

    public string BaseDirectory { get; }

    public string DatabaseFile { get; }

    public string LogsDirectory { get; }

    public string XmlOutputDirectory { get; }

    /// <summary>
    /// CreateDirectory is a no-op for existing folders, so this can run on every start.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(BaseDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(XmlOutputDirectory);
    }
}
