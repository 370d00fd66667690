/*
 * Runs the collector's background loop. Each cycle loads the state of every active client that has
 * one, asks the scheduler which clients are due, collects those one at a time through the
 * orchestrator, and then runs the periodic steps whose time has come. Every step goes through
 * TentarAsync, so a failure is logged as a warning and the loop moves on; only shutdown
 * cancellation gets past it. Anything else that escapes restarts the loop after a delay that
 * doubles up to the watchdog maximum and resets after a clean cycle. The periodic schedule lives
 * in _periodicos, which the constructor builds from the options and ExecutarPassosAsync updates.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.App.Worker;

/// <summary>
/// O laço do coletor: a cada ciclo coleta os clientes que o agendador dá como devidos, um por vez;
/// nos intervalos das opções manda o heartbeat, sincroniza o catálogo, revisa os certificados e
/// procura atualização. Cada falha é registrada e o laço segue; uma queda inesperada do laço o
/// reinicia com o backoff do Watchdog.
/// </summary>
public sealed class ColetaWorker : BackgroundService
{
    /// <summary>Intervalo entre dois ciclos; quem decide se um cliente é consultado é o agendador.</summary>
    private static readonly TimeSpan IntervaloDoCiclo = TimeSpan.FromSeconds(10);

    private readonly IClienteRepository _clientes;
    private readonly IColetaEstadoRepository _coleta;
    private readonly IScheduler _scheduler;
    private readonly IColetaOrchestrator _orquestrador;
    private readonly ILicenseService _licenca;
    private readonly ICatalogoSyncClient _catalogo;
    private readonly ICertificadoSaudeService _saude;
    private readonly IUpdateService _updates;
    private readonly EstadoDaAtualizacao _atualizacao;
    private readonly IClock _clock;
    private readonly IAsyncDelay _delay;
    private readonly ILocalLogger _logger;
    private readonly ColetorOptions _opcoes;
    private readonly List<Periodico> _periodicos;

    public ColetaWorker(
        IClienteRepository clientes,
        IColetaEstadoRepository coleta,
        IScheduler scheduler,
        IColetaOrchestrator orquestrador,
        ILicenseService licenca,
        ICatalogoSyncClient catalogo,
        ICertificadoSaudeService saude,
        IUpdateService updates,
        EstadoDaAtualizacao atualizacao,
        IClock clock,
        IAsyncDelay delay,
        ILocalLogger logger,
        IOptions<ColetorOptions> opcoes)
    {
        _clientes = clientes;
        _coleta = coleta;
        _scheduler = scheduler;
        _orquestrador = orquestrador;
        _licenca = licenca;
        _catalogo = catalogo;
        _saude = saude;
        _updates = updates;
        _atualizacao = atualizacao;
        _clock = clock;
        _delay = delay;
        _logger = logger;
        _opcoes = opcoes.Value;

        // Example: with a 60 s heartbeat and construction at 12:00:00, the heartbeat first runs at
        // 12:01:00, while the catalog, certificate and update steps are due at once.
        var agora = clock.UtcNow;
        var heartbeat = TimeSpan.FromSeconds(_opcoes.Servidor.HeartbeatIntervaloSegundos);
        // O login acabou de carimbar a sessão: o primeiro heartbeat vem depois de um intervalo;
        // os demais passos rodam já no primeiro ciclo.
        _periodicos =
        [
            new("heartbeat", heartbeat, agora + heartbeat, ct => _licenca.HeartbeatAsync(ct)),
            new("sincronização do catálogo", TimeSpan.FromSeconds(_opcoes.Servidor.CatalogoSyncIntervaloSegundos), agora,
                ct => _catalogo.SincronizarAsync(ct)),
            new("revisão dos certificados", TimeSpan.FromHours(_opcoes.Certificados.IntervaloVerificacaoHoras), agora,
                ct => _saude.RevisarAsync(ct)),
            new("verificação de atualização", TimeSpan.FromHours(_opcoes.Atualizacao.IntervaloVerificacaoHoras), agora,
                async ct => _atualizacao.Disponivel = await _updates.VerificarAsync(ct).ConfigureAwait(false)),
        ];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var backoff = TimeSpan.FromSeconds(_opcoes.Watchdog.BackoffInicialSegundos);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                while (true)
                {
                    await ExecutarPassosAsync(stoppingToken).ConfigureAwait(false);
                    await _delay.EsperarAsync(IntervaloDoCiclo, stoppingToken).ConfigureAwait(false);
                    // Reached only after a full cycle and its wait, so the backoff returns to the
                    // initial value as soon as the loop runs normally again.
                    backoff = TimeSpan.FromSeconds(_opcoes.Watchdog.BackoffInicialSegundos);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.Erro($"O laço do coletor caiu; reinicia em {backoff.TotalSeconds:F0} s.", ex);
                await _delay.EsperarAsync(backoff, stoppingToken).ConfigureAwait(false);
                // Example: an initial 5 s and a maximum of 60 s give waits of 5, 10, 20, 40, 60,
                // 60 s.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, _opcoes.Watchdog.BackoffMaximoSegundos));
            }
        }
    }

    /// <summary>Um ciclo de coleta e os passos periódicos vencidos; a falha de um não impede os outros.</summary>
    public async Task ExecutarPassosAsync(CancellationToken ct)
    {
        await TentarAsync("ciclo de coleta", CicloDeColetaAsync, ct).ConfigureAwait(false);
        foreach (var periodico in _periodicos)
        {
            var agora = _clock.UtcNow;
            if (agora < periodico.ProximaEm)
                continue;
            // Set before the step runs, so a failing step waits a full interval instead of
            // retrying every 10 s cycle. The interval counts from when the step ran: a step with a
            // 1 h interval that runs at 10:00:07 is next due at 11:00:07.
            periodico.ProximaEm = agora + periodico.Intervalo;
            await TentarAsync(periodico.Nome, periodico.Executar, ct).ConfigureAwait(false);
        }
    }

    private async Task CicloDeColetaAsync(CancellationToken ct)
    {
        var estados = new List<ColetaEstado>();
        foreach (var cliente in await _clientes.ListarAtivosAsync(ct).ConfigureAwait(false))
        {
            // A client with no collection state is left out and never reaches the scheduler.
            if (await _coleta.ObterAsync(cliente.Id, ct).ConfigureAwait(false) is { } estado)
                estados.Add(estado);
        }

        var devidos = _scheduler.ClientesElegiveis(estados, _clock.UtcNow).ToList();
        _logger.Info($"Ciclo de coleta: {devidos.Count} de {estados.Count} cliente(s) devido(s).");
        foreach (var clienteId in devidos)
        {
            // Clients are collected in sequence; one client's failure is logged and the remaining
            // clients still run.
            await TentarAsync($"coleta do cliente {clienteId}", c => _orquestrador.ColetarAsync(clienteId, c), ct)
                .ConfigureAwait(false);
        }
    }

    private async Task TentarAsync(string nome, Func<CancellationToken, Task> passo, CancellationToken ct)
    {
        try
        {
            await passo(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the given token escapes, so the loop can stop; other
            // OperationCanceledExceptions, such as HTTP timeouts, are logged like any other
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Aviso($"Falha em {nome}; o coletor segue e tenta de novo depois.", ex);
        }
    }

    /// <summary>
    /// ProximaEm is the only mutable part; the worker moves it forward in place each time the step
    /// runs.
    /// </summary>
    private sealed class Periodico(string nome, TimeSpan intervalo, DateTimeOffset primeiraEm, Func<CancellationToken, Task> executar)
    {
        public string Nome { get; } = nome;
        public TimeSpan Intervalo { get; } = intervalo;
        public DateTimeOffset ProximaEm { get; set; } = primeiraEm;
        public Func<CancellationToken, Task> Executar { get; } = executar;
    }
}
