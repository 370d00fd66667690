using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Coleta;

/// <summary>
/// Seleciona os clientes que a engine deve consultar em um ciclo, respeitando
/// <see cref="EngineOptions.MaxClientesPorCiclo"/>.
/// </summary>
public sealed class ColetaScheduler : IScheduler
{
    private readonly EngineOptions _opcoes;

    public ColetaScheduler(IOptions<ColetorOptions> opcoes)
    {
        _opcoes = opcoes.Value.Engine;
    }

    /// <inheritdoc />
    public IEnumerable<int> ClientesElegiveis(
        IEnumerable<ColetaEstado> estados,
        DateTimeOffset agoraUtc)
    {
        // Clients with no next query scheduled sort first (MinValue), then the oldest due ones;
        // the cap is at least 1 even if MaxClientesPorCiclo is zero or negative.
        return estados
            .Where(e => EhElegivel(e, agoraUtc))
            .OrderBy(e => e.ProximaConsultaEm ?? DateTimeOffset.MinValue)
            .Take(Math.Max(1, _opcoes.MaxClientesPorCiclo))
            .Select(e => e.ClienteId)
            .ToList();
    }

    private static bool EhElegivel(ColetaEstado estado, DateTimeOffset agoraUtc)
    {
        // Paused clients are never picked, whatever their schedule.
        if (estado.Estado == EstadoColeta.Pausado)
            return false;

        // Drenando ainda tem o histórico completo para percorrer: elegível
        // assim que a engine terminar a Varredura de Início. Demais estados
        // respeitam o agendamento da próxima consulta.
        if (estado.Estado == EstadoColeta.Drenando)
        {
            // A null schedule counts as due here, so a freshly registered client is picked on its
            // first cycle.
            return estado.ProximaConsultaEm == null || estado.ProximaConsultaEm <= agoraUtc;
        }

        // For every other state a null schedule means not due: the client waits until a next query
        // is set.
        return estado.ProximaConsultaEm != null && estado.ProximaConsultaEm <= agoraUtc;
    }
}
