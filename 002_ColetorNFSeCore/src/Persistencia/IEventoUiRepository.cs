namespace ColetorNFSe.Core.Persistencia;

using ColetorNFSe.Core.Ui;

/// <summary>
/// Eventos operacionais (log recente da tela, UI.md §5.2 + §10): o coletor grava; a Tela lê
/// desde o último id que já exibiu (poll) — assim vêem os eventos sem IPC. Textos
/// sanitizados por quem grava (§12.7).
/// </summary>
public interface IEventoUiRepository
{
    /// <summary>Grava um evento e devolve o id (monotônico); o log local traz o mesmo par tipo/cliente, sem o texto.</summary>
    public Task<long> RegistrarAsync(string tipo, string? clienteCnpj, string mensagem, string severidade = "Info", CancellationToken ct = default);

    /// <summary>Eventos com id maior que <paramref name="desdeId"/>, em ordem, no máximo <paramref name="limite"/>.</summary>
    public Task<IReadOnlyList<EventoUi>> ListarRecentesAsync(long desdeId, int limite, CancellationToken ct = default);
}
