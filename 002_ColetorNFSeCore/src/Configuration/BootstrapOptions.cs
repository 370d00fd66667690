namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Comportamentos executados na inicialização do app.
/// </summary>
public sealed class BootstrapOptions
{
    public bool IniciarMinimizado { get; init; } = false;
    /// <summary>
    /// By default, autostart is on and the window opens normally.
    /// </summary>
    public bool AutostartHabilitado { get; init; } = true;
}
