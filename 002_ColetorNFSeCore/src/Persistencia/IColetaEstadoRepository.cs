namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Collection checkpoint per client. Notes and the new NSU are committed together, so a crash never
/// leaves the NSU ahead of the stored notes.
/// </summary>
public interface IColetaEstadoRepository
{
    // Cria o registro se não existir
    public Task<ColetaEstado> ObterAsync(int clienteId, CancellationToken ct = default);

    // Avanço de NSU COM notas: grava notas + eventos + novo UltimoNsu + EstadoColeta (em Drenando ou
    // Dormindo) numa transação — o checkpoint só avança depois de gravado (Core.md §4)
    public Task AvancarNsuComNotasAsync(int clienteId, long novoUltNsu, EstadoColeta novoEstado, IReadOnlyList<NotaParaPersistir> notas, IReadOnlyList<EventoParaPersistir> eventos, CancellationToken ct = default);

    /// <summary>
    /// Atualiza estado/agendamento: nunca gravado em todo ciclo além do estritamente necessário
    /// (só transições de rotina), mas obrigatório para backoff, bloqueio, próxima consulta, estado
    /// terminal. Estado terminal (Pausado/Bloqueado/ErroCert) zera lease_expira_em e
    /// proxima_consulta_em — vale qualquer write path. <paramref name="ultimaColetaEm"/> nulo
    /// preserva o registro anterior (§1.4): só drenagem com lote bem-sucedido o atualiza,
    /// falha, lease negado etc. nunca contam como "última coleta".
    /// </summary>
    public Task AtualizarAgendamentoAsync(int clienteId, EstadoColeta estado, DateTimeOffset? proximaConsultaEm, DateTimeOffset? leaseExpiraEm, int tentativasErro, string? ultimoStatusProcessamento, DateTimeOffset? ultimaColetaEm, CancellationToken ct = default);
}
