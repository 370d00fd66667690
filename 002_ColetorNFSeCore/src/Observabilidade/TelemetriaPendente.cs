using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Um heartbeat que ainda não saiu, ligado ao dia UTC em que foi fechado.
///
/// <para>
/// Por que o dia vem junto: a quarentena indicou telemetria de um dia globalmente
/// imóvel, mas o reinício redaria o dia atual. Sem carregar o dia, esse mesmo checkpoint
/// registraria no dia errado assim que a máquina voltasse a ligar — ou seja, exatamente
/// o evento que a quarentena existe para tornar visível.
/// </para>
/// <para>
/// Uma só linha, sobrescrita a cada entrada, e desde a 0.3.3 (baixada-bff 1.1.3) uma
/// única linha de verdade: o <see cref="Versao"/> é o contador do dia inteiro, e o que
/// o transporte ainda não levou é a métrica <b>cheia</b> com esse número. Aceitar dois
/// blocos do mesmo dia com versões distintas fazia o cliente reenviar o acumulado
/// inteiro por cima do número que acabou de ser aceito, e o servidor descarta número
/// igual ou menor — um heartbeat entregue podia ficar invisível na foto operacional.
/// Ver <c>PersistenciaSqlLite.DepositarHeartbeatAsync</c> e
/// <c>Decisoes-tecnicas.md</c> → "Heartbeat: uma pendência por dia".
/// </para>
/// </summary>
/// <param name="Versao">
/// O da métrica inteira; é ele que diz se ``bloco`` já não é o retrato de hoje.
/// </param>
public sealed record TelemetriaPendente(DateOnly Data, long Versao, TelemetriaDoHeartbeat Bloco);
