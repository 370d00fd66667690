namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Localização do diretório de trabalho e dos artefatos de saída.
/// </summary>
public sealed class PathsOptions
{
    /// <summary>
    /// Diretório raiz das configurações, base SQLite e logs.
    /// </summary>
    public string? BaseDirectory { get; init; }

    /// <summary>
    /// Diretório de saída dos XMLs.
    /// </summary>
    public string? XmlOutputDirectory { get; init; }
}
