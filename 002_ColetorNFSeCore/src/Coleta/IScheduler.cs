namespace ColetorNFSe.Core.Coleta;

using ColetorNFSe.Core.Persistencia;

/// <summary>
/// O agendamento adaptativo da coleta: não consulta todo cliente na mesma hora; o próximo horário
/// de cada um vem do seu próprio histórico recente de notas, e a periodicidade curta fica limitada
/// aos instantes de confiança (clientes desconhecidos só são olhados no começo do ciclo da
/// administradora). Implementação pura — sem tempo, sem disco.
/// </summary>
public interface IScheduler
{
    /// <summary>
    /// Devolve os ids dos clientes que o colhedor deve consultar agora, na ordem de prioridade —
    /// no máximo um teto diário crescente com o tempo desde a primeira consulta, somando o mínimo
    /// garantido de um lote por dia, e respeitando o orçamento diário de consultas ao ADN (sem
    /// atingi-lo, nenhum cliente é olhado dentro da mesma hora cheia de UTC). Clientes em Bloqueado
    /// ou ErroCert ficam de fora; Pausado também — exceto o que estourou a primeira consulta de
    /// pessoa nova (Núcleo.md §2), que entra mesmo assim; clientes em lease ativo ficam de fora.
    /// </summary>
    public IEnumerable<int> ClientesElegiveis(IEnumerable<ColetaEstado> estados, DateTimeOffset agoraUtc);
}
