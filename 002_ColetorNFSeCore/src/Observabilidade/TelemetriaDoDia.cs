using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// A métrica de um dia inteiro, já no formato em que o heartbeat a entrega (§7.1.1).
///
/// Vive em Core, e nao no que registra a performance, pelo mesmo motivo de
/// <see cref="TelemetriaDoHeartbeat"/> nao viver ali: quem monta esta forma é outro
/// processo — o cliente do servidor — lendo o mesmo banco (contrato.md §1.1, Core não
/// conhece ADO.NET nem qualquer outro detalhe de implementação; §2: barra para copiar
/// implementação entre .NET e Python).
/// O passo que o transporte do coletor físico dá no serviço fora-do-ar — ler o que ficou
/// guardado e decidir se ainda precisa sair:
///
///   <c>BffHeartbeatRepository.obter_pendente_do_serviço_fora_do_ar</c>
///   <c>BffHeartbeatRepository.marcar_telemetria_enviada_do_serviço_fora_do_ar</c>
///
/// Esta forma só carrega o estado clássico — não sabe sobre retoma de comando, o campo
/// <c>comandos</c> do envelope ou o resultado de um comando, que também serão guardados
/// para depois do reestabelecimento; ver impeditivos.md →
/// "Retoma do comando encerrado durante o serviço fora do ar".
/// E é a estrutura que já segurava esses mesmos dados: antes só serializava o que o
/// heartbeat precisa, e agora pertence ao dono. A conversão — ticks para segundos,
/// contador para média, duas leituras para o intervalo — continua uma única para todo
/// consumidor, para o total do dia e para os buckets da distribuição; o que sai dela é
/// o mesmo bloco, na mesma ordem e com as mesmas chaves de antes, que é o que faz o
/// serializador produzir bytewise igual ao que <c>HeartbeatCollector.Montar</c> gera.
///
/// Importar o desserializador de Observabilidade aqui também seria errado pelo mesmo
/// motivo: é o lado que reconstrói a estrutura a partir do JSON recebido — carrega os
/// dataclasses do contrato.
/// </summary>
/// <param name="Data">o dia UTC que registra.</param>
/// <param name="Versao">a versão gravada — esta é que o reinício consulta.</param>
/// <param name="VersaoEnviada">a última que saiu — zero, se nunca saiu.</param>
/// <param name="Quarentena">
/// True se o bloco foi montado depois de um reinício do coletor que o banco não registrou
/// a tempo de alcançar o dia que estava aberto: a telemetria ali só contém o que o
/// processo novo acumulou *depois* de subir, e fica retida (§7.1.3, §10.7) em vez de
/// passar como a medição completa do dia.
/// </param>
public sealed record TelemetriaDoDia(
    DateOnly Data,
    long Versao,
    long VersaoEnviada,
    bool Quarentena,
    int NotasColetadas,
    int CertsExpirando,
    IReadOnlyDictionary<string, int> ErrosPorChave,
    // Chave: o limite superior do bucket, em ms (HistogramaDeLatencia.Buckets).
    IReadOnlyDictionary<int, long> LatenciaPorBucket)
{
    /// <summary>
    /// Se ainda há algo que o servidor não viu.
    ///
    /// O que ainda não saiu tem que ser enviado, independentemente de quando tenha
    /// acontecido — inclusive de um dia que o calendário já passou; o programa para no
    /// meio de um dia quase sempre, e aquele bloco é justamente o último que o
    /// heartbeat teria. Mas um dia que ele já deu como perdido, de pé no reinício, NAO
    /// sai: o total continuaria o mesmo e a percentagem viraria mais que 100%
    /// (contrato.md §7.1.1).
    /// </summary>
    public bool PrecisaEnviar => !Quarentena && Versao > VersaoEnviada;
}
