namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Configuração do Coletor de NFS-e. Seção "Coletor" da configuração do host.
/// </summary>
public sealed class ColetorOptions
{
    /// <summary>
    /// Binding to a different section name leaves every subsection at its default values.
    /// </summary>
    public const string SectionName = "Coletor";

    /// <summary>
    /// Every subsection is created up front, so a missing section in configuration yields defaults
    /// and never null.
    /// </summary>
    public PathsOptions Paths { get; init; } = new();
    public LoggingOptions Logging { get; init; } = new();
    public BootstrapOptions Bootstrap { get; init; } = new();
    public SqliteOptions Sqlite { get; init; } = new();
    public WatchdogOptions Watchdog { get; init; } = new();
    public CertificadosOptions Certificados { get; init; } = new();
    public AdnOptions Adn { get; init; } = new();
    public EngineOptions Engine { get; init; } = new();
    /// <summary>
    /// Timeouts and intervals in ServidorOptions are given in whole seconds; for example the
    /// default 900 heartbeat interval equals 15 minutes and the default catalog sync of 3600 equals
    /// one hour.
    /// </summary>
    public ServidorOptions Servidor { get; init; } = new();
    /// <summary>
    /// Update checks run every IntervaloVerificacaoHoras hours; the default 6 gives four checks per
    /// day while Habilitado stays true.
    /// </summary>
    public AtualizacaoOptions Atualizacao { get; init; } = new();
}

/// <summary>Auto-atualização do coletor.</summary>
public sealed class AtualizacaoOptions
{
    /// <summary>Canal de atualização. Default estavel.</summary>
    public string Canal { get; init; } = "estavel";

    /// <summary>Intervalo entre verificações de nova versão (horas). Default 6.</summary>
    public int IntervaloVerificacaoHoras { get; init; } = 6;

    /// <summary>
    /// Auto-update habilitado. Default true.
    /// </summary>
    public bool Habilitado { get; init; } = true;
}

/// <summary>
/// Configuração do acesso ao servidor da plataforma.
/// </summary>
public sealed class ServidorOptions
{
    /// <summary>Base URL do servidor da plataforma.</summary>
    public string BaseUrl { get; init; } = "https://api.servidor-notas.example/v1";

    /// <summary>Timeout por requisição HTTP (segundos). Default 30.</summary>
    public int TimeoutSegundos { get; init; } = 30;

    /// <summary>
    /// Idle timeout das conexões do pool HTTP do coletor (segundos). Default 120.
    /// </summary>
    public int ConexaoIdleTimeoutSegundos { get; init; } = 120;

    /// <summary>
    /// Lifetime máximo de uma conexão no pool (segundos). Default 300.
    /// </summary>
    public int ConexaoLifetimeSegundos { get; init; } = 300;

    /// <summary>
    /// Antecedência para renovar o Bearer no servidor antes de expirar (segundos). Default 120.
    /// </summary>
    public int RenovarTokenAntesSegundos { get; init; } = 120;

    /// <summary>
    /// Intervalo entre heartbeats periódicos (segundos). Default 900.
    /// </summary>
    public int HeartbeatIntervaloSegundos { get; init; } = 900;

    /// <summary>
    /// Janela de graça (dias). Default 7.
    /// </summary>
    public int JanelaDeGracaDias { get; init; } = 7;

    /// <summary>
    /// Intervalo entre sincronizações do catálogo de cliente (segundos). Default 3600.
    /// </summary>
    public int CatalogoSyncIntervaloSegundos { get; init; } = 3600;

    /// <summary>
    /// Tamanho da página do catálogo paginado. Default 200.
    /// </summary>
    public int CatalogoTamanhoDaPagina { get; init; } = 200;
}
