namespace ColetorNFSe.Core.Persistencia;

public interface INotaRepository
{
    /// <summary>
    /// Competencia uses the yyyy-MM form; null lists every note of the client.
    /// </summary>
    public Task<IReadOnlyList<Nota>> ListarPorClienteAsync(int clienteId, string? competencia = null, CancellationToken ct = default);
    public Task<IReadOnlyList<string>> ListarCompetenciasAsync(int clienteId, CancellationToken ct = default);
    /// <summary>
    /// Scoped to one client, so the same access key under another client is not returned.
    /// </summary>
    public Task<Nota?> ObterPorChaveAcessoAsync(int clienteId, string chaveAcesso, CancellationToken ct = default);

    /// <summary>Quantas notas (PDF/XML) o coletor já persistiu para um cliente na competência pedida — para a UI confrontar "emitidas vs coletadas" no mesmo mês, lado a lado com os dados do painel da prefeitura (StatusColeta.md §2.3, pedido do <c>unico.md</c>)</summary>
    public Task<int> ContarPorClienteECompetenciaAsync(int clienteId, string competencia, CancellationToken ct = default);

    /// <summary>Total de notas persistidas para um cliente, sem filtrar por competência/data — para a UI confrontar, em um único relance, quantas o coletor já gravou por cliente (StatusColeta.md §1.5, .NET/Avalonia.md §4.5)</summary>
    public Task<int> ContarPorClienteAsync(int clienteId, CancellationToken ct = default);
}
