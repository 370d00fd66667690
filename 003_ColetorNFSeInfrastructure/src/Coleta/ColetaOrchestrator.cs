/*
 * Runs one collection cycle for a single client. It checks the license, loads the client and its
 * stored collection state, and obtains a cross-device lease for the CNPJ. It then picks a usable
 * certificate from the local store and pages through the ADN document feed from the last stored
 * NSU. Each page's notes and events are persisted together with the new NSU, and most exits write
 * the next schedule, status and error count through RegistrarAsync. A ContadorTentativas object is
 * shared between the loop and its outer exception handler, so unexpected failures are scheduled
 * with the retry count reached inside the loop.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Servidor;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Coleta;

/// <summary>
/// Implementação de <see cref="IColetaOrchestrator"/>: orquestra um ciclo de coleta por
/// CNPJ — licença → cliente/estado → lease
/// → seleção de certificado → drenagem do NSU → transições → telemetria. O orquestrador nunca
/// roda rede / disco / DB diretamente: tudo via interfaces das camadas subjacentes.
/// </summary>
public sealed class ColetaOrchestrator : IColetaOrchestrator
{
    private readonly IClienteRepository _clienteRepo;
    private readonly ICertificadoRepository _certRepo;
    private readonly IColetaEstadoRepository _coletaRepo;
    private readonly ICertificateStoreReader _storeReader;
    private readonly ICertificateHealthService _health;
    private readonly IAdnClient _adn;
    private readonly IDfeDecoder _decoder;
    private readonly INotaWriter _writer;
    private readonly IEventoWriter _eventoWriter;
    private readonly ILeaseClient _lease;
    private readonly ILicenseService _license;
    private readonly IClock _clock;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// Holds only the Engine section of ColetorOptions, read once in the constructor; later option
    /// changes are not seen by this instance.
    /// </summary>
    private readonly EngineOptions _opcoes;
    private readonly ITelemetryService _telemetria;
    private readonly IAsyncDelay _delay;

    public ColetaOrchestrator(
        IClienteRepository clienteRepo,
        ICertificadoRepository certRepo,
        IColetaEstadoRepository coletaRepo,
        ICertificateStoreReader storeReader,
        ICertificateHealthService health,
        IAdnClient adn,
        IDfeDecoder decoder,
        INotaWriter writer,
        IEventoWriter eventoWriter,
        ILeaseClient lease,
        ILicenseService license,
        IClock clock,
        ILocalLogger logger,
        IOptions<ColetorOptions> opcoes,
        ITelemetryService telemetria,
        IAsyncDelay delay)
    {
        _clienteRepo = clienteRepo;
        _certRepo = certRepo;
        _coletaRepo = coletaRepo;
        _storeReader = storeReader;
        _health = health;
        _adn = adn;
        _decoder = decoder;
        _writer = writer;
        _eventoWriter = eventoWriter;
        _lease = lease;
        _license = license;
        _clock = clock;
        _logger = logger;
        _opcoes = opcoes.Value.Engine;
        _telemetria = telemetria;
        _delay = delay;
    }

    /// <summary>
    /// Three early exits write no state: an inoperative license, a missing client or state row, and
    /// no server session. The lease is settled before any certificate work, so a denied lease is
    /// recorded as Bloqueado whatever the certificate situation is.
    /// </summary>
    public async Task ColetarAsync(int clienteId, CancellationToken ct)
    {
        if (!_license.PodeOperar())
        {
            _logger.Info($"Coleta pulada para o cliente {clienteId}: licença inoperante.");
            return;
        }

        var cliente = await _clienteRepo.ObterPorIdAsync(clienteId, ct).ConfigureAwait(false);
        var estado = await _coletaRepo.ObterAsync(clienteId, ct).ConfigureAwait(false);
        // Both lookups run before the check, and either being null skips the cycle. No collection
        // state is created here.
        if (cliente is null || estado is null)
        {
            _logger.Aviso($"Coleta pulada: cliente {clienteId} sem cadastro ou sem coleta_estado.");
            return;
        }

        var deviceId = _license.DeviceId;

        // 1) Lease — exclusão mútua entre dispositivos.
        DateTimeOffset? leaseExpiraEm;
        // leaseExpiraEm is definitely assigned after this block: the success path sets it from the
        // response, the fallback sets it from the stored lease, and every other branch returns.
        try
        {
            var respostaLease = await _lease.RenovarOuAdquirirAsync(cliente.Cnpj, deviceId, ct)
                .ConfigureAwait(false);

            if (respostaLease.Resultado == ResultadoLease.Negado)
            {
                _logger.Info($"Cliente {clienteId} BLOQUEADO: outro dispositivo/sistema coleta este CNPJ.");
                // A denied lease clears the stored lease expiry and keeps the error counter as it
                // was. The next attempt waits JanelaBloqueioSegundos from now.
                await RegistrarAsync(clienteId, EstadoColeta.Bloqueado, JanelaBloqueio(), leaseExpiraEm: null,
                    tentativasErro: estado.TentativasErro, ultimoStatus: "Lease negado",
                    motivo: MotivoDeFalhaColeta.LeaseNegado, ct).ConfigureAwait(false);
                return;
            }

            leaseExpiraEm = respostaLease.ExpiraEm;
        }
        catch (SemSessaoException)
        {
            // Agente sem login: não coleta.
            _logger.Info($"Coleta pulada para o cliente {clienteId}: sem sessão no servidor.");
            return;
        }
        catch (ServidorIndisponivelException ex)
        {
            // Se um lease ainda vigente cobre “agora”, segue com ele mesmo sem o servidor;
            // sem lease vigente, agenda nova tentativa com backoff transiente.
            if (estado.LeaseExpiraEm is { } leaseVigente
                && leaseVigente > _clock.UtcNow.AddSeconds(_opcoes.LeaseRenovarAntesSegundos))
            {
                _logger.Info(
                    $"Cliente {clienteId}: servidor inacessível, seguindo com o lease vigente " +
                    $"até {estado.LeaseExpiraEm:o}.");
                leaseExpiraEm = estado.LeaseExpiraEm;
            }
            else
            {
                // The attempt number is the persisted count plus one and feeds the exponential
                // backoff. With a persisted count of 2, tentativa 3 waits the initial backoff
                // times 4, capped at the maximum.
                var novaTentativa = estado.TentativasErro + 1;
                var proxima = _clock.UtcNow.Add(BackoffTransiente(novaTentativa));
                _logger.Aviso(
                    $"Cliente {clienteId}: servidor de controle inacessível e sem lease vigente; " +
                    $"coleta adiada (tentativa {novaTentativa}).", ex);
                // The state is recorded as Drenando and the stored lease expiry is kept, so a
                // later cycle can still use it as the fallback above.
                await RegistrarAsync(clienteId, EstadoColeta.Drenando, proxima,
                    estado.LeaseExpiraEm, novaTentativa, "Servidor indisponível",
                    MotivoDeFalhaColeta.ServidorIndisponivel, ct).ConfigureAwait(false);
                return;
            }
        }

        // 2) Certificado válido do cliente no store (por thumbprint).
        var thumbprint = await ThumbprintDoClienteAsync(clienteId, ct).ConfigureAwait(false);
        if (thumbprint is null)
        {
            _logger.Info($"Cliente {clienteId} em ERRO_CERT: nenhum certificado utilizável no store.");
            // No usable certificate means ErroCert, which is retried after JanelaErroCertSegundos.
            // The lease just obtained is kept and the error counter is unchanged.
            await RegistrarAsync(clienteId, EstadoColeta.ErroCert, JanelaErroCert(),
                leaseExpiraEm, estado.TentativasErro, ultimoStatus: "Certificado inválido",
                motivo: MotivoDeFalhaColeta.CertificadoInvalido, ct).ConfigureAwait(false);
            return;
        }

        // 3) Drenagem do NSU.
        await DrenarAsync(cliente, estado, thumbprint, deviceId, leaseExpiraEm, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Starts from the persisted NSU and seeds the counter with the persisted TentativasErro, so
    /// backoff keeps growing across cycles. Cancellation is rethrown without writing state. Any
    /// other exception first schedules a retry or block, then is logged and rethrown to the caller.
    /// </summary>
    private async Task DrenarAsync(
        Cliente cliente, ColetaEstado estado, string thumbprint, string deviceId,
        DateTimeOffset? leaseExpiraEm, CancellationToken ct)
    {
        var ultNsu = estado.UltNsu;
        var tentativas = new ContadorTentativas(estado.TentativasErro);
        try
        {
            await DrenarLacoAsync(cliente, ultNsu, tentativas, thumbprint, deviceId, leaseExpiraEm, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // parada cooperativa: não é falha do cliente
        }
        catch (Exception ex)
        {
            // Qualquer exceção inesperada no meio do ciclo cai aqui: agenda retry com backoff e,
            // após o teto de tentativas, vai a BLOQUEADO/erro de programa.
            var tentativa = tentativas.Valor + 1;
            await AgendarBackoffInesperadoAsync(cliente.Id, tentativa, leaseExpiraEm, ct)
                .ConfigureAwait(false);
            _logger.Erro(
                $"Cliente {cliente.Id}: exceção inesperada no ciclo (tentativa {tentativa}); " +
                "backoff agendado.", ex);
            throw;
        }
    }

    /// <summary>
    /// Loop de drenagem, separado do tratamento de exceções inesperadas (<see cref="DrenarAsync"/>)
    /// para que quaisquer falhas “sabidas” (ADN transiente/certificado/resposta inválida, pasta de
    /// saída indisponível, lote anômalo, rejeição) fiquem no loop principal com seus registros de
    /// estado específicos — sem virarem o genérico de “falha inesperada”.
    /// </summary>
    private async Task DrenarLacoAsync(
        Cliente cliente, long ultNsu, ContadorTentativas tentativas,
        string thumbprint, string deviceId, DateTimeOffset? leaseExpiraEm, CancellationToken ct)
    {
        // pagina counts only committed pages: every handled status except DocumentosLocalizados
        // returns from the method before reaching the increment. If MaxPaginasPorCiclo is zero or
        // negative, no request is made and only the ceiling warning is logged.
        var pagina = 0;
        while (pagina < _opcoes.MaxPaginasPorCiclo)
        {
            ct.ThrowIfCancellationRequested();

            // Renova o lease antes de expirar (cobrindo também drenagens longas, ex.: catch-up).
            if (leaseExpiraEm is { } venc &&
                venc <= _clock.UtcNow.AddSeconds(_opcoes.LeaseRenovarAntesSegundos))
            {
                RespostaLease renovado;
                try
                {
                    renovado = await _lease.RenovarOuAdquirirAsync(cliente.Cnpj, deviceId, ct)
                        .ConfigureAwait(false);
                }
                catch (ServidorException ex)
                {
                    // Servidor caiu no meio da drenagem: as páginas já inseridas ficam; para o
                    // restante, backoff transiente.
                    var tentativaLease = tentativas.Valor + 1;
                    var proximaLease = _clock.UtcNow.Add(BackoffTransiente(tentativaLease));
                    _logger.Aviso(
                        $"Cliente {cliente.Id}: servidor inacessível ao renovar o lease; drenagem " +
                        $"interrompida (tentativa {tentativaLease}).", ex);
                    await RegistrarAsync(cliente.Id, EstadoColeta.Drenando, proximaLease,
                        leaseExpiraEm, tentativaLease, "Servidor indisponível",
                        MotivoDeFalhaColeta.ServidorIndisponivel, ct).ConfigureAwait(false);
                    return;
                }

                if (renovado.Resultado == ResultadoLease.Negado)
                {
                    _logger.Info(
                        $"Cliente {cliente.Id} BLOQUEADO: lease perdido na renovação durante a " +
                        $"drenagem.");
                    // A lease lost mid-drain blocks the client and clears the stored lease, but
                    // the pages already committed stay.
                    await RegistrarAsync(cliente.Id, EstadoColeta.Bloqueado, JanelaBloqueio(),
                        leaseExpiraEm: null, tentativas.Valor, "Lease perdido na renovação",
                        motivo: MotivoDeFalhaColeta.LeaseNegado, ct).ConfigureAwait(false);
                    return;
                }
                leaseExpiraEm = renovado.ExpiraEm;
            }

            // Latency is recorded only when the ADN call returns normally; a call that throws
            // reports its failure reason instead.
            var inicio = System.Diagnostics.Stopwatch.GetTimestamp();
            RespostaDFe resposta;
            try
            {
                resposta = await _adn.ObterDFeAsync(thumbprint, ultNsu, cliente.Cnpj, ct)
                    .ConfigureAwait(false);
                await _telemetria.RegistrarLatenciaAdnAsync(
                    System.Diagnostics.Stopwatch.GetElapsedTime(inicio), ct).ConfigureAwait(false);
            }
            catch (AdnCertificadoException)
            {
                _logger.Info($"Cliente {cliente.Id} em ERRO_CERT: handshake mTLS recusado pelo ADN.");
                // A refused mTLS handshake goes to ErroCert without incrementing the counter,
                // unlike the transient and invalid-response cases below.
                await RegistrarAsync(cliente.Id, EstadoColeta.ErroCert,
                    JanelaErroCert(), leaseExpiraEm, tentativas.Valor,
                    ultimoStatus: "Erro de certificado no ADN",
                    motivo: MotivoDeFalhaColeta.AdnCertificado, ct).ConfigureAwait(false);
                return;
            }
            catch (AdnTransienteException)
            {
                // The counter is incremented before computing the backoff, so the first transient
                // failure in a clean cycle waits exactly the initial backoff.
                tentativas.Incrementar();
                var proxima = _clock.UtcNow.Add(BackoffTransiente(tentativas.Valor));
                _logger.Aviso(
                    $"Cliente {cliente.Id}: falha transitória do ADN (tentativa " +
                    $"{tentativas.Valor}); backoff agendado.");
                await RegistrarAsync(cliente.Id, EstadoColeta.Drenando, proxima,
                    leaseExpiraEm, tentativas.Valor, "Falha transitória",
                    MotivoDeFalhaColeta.AdnTransiente, ct).ConfigureAwait(false);
                return;
            }
            catch (AdnRespostaInvalidaException)
            {
                // An invalid response gets the same increment-then-backoff treatment as a
                // transient failure; only the status text and telemetry reason differ.
                tentativas.Incrementar();
                var proxima = _clock.UtcNow.Add(BackoffTransiente(tentativas.Valor));
                _logger.Aviso(
                    $"Cliente {cliente.Id}: resposta inválida do ADN (tentativa " +
                    $"{tentativas.Valor}); backoff agendado.");
                await RegistrarAsync(cliente.Id, EstadoColeta.Drenando, proxima,
                    leaseExpiraEm, tentativas.Valor, "Resposta inválida",
                    MotivoDeFalhaColeta.AdnRespostaInvalida, ct).ConfigureAwait(false);
                return;
            }

            switch (resposta.Status)
            {
                case StatusProcessamentoDFe.DocumentosLocalizados:
                {
                    // Without this check the loop would request the same NSU again and spin. For
                    // example, with ultNsu 500 and MaiorNsu 500 the page counts as anomalous and a
                    // backoff is scheduled.
                    if (resposta.MaiorNsu <= ultNsu)
                    {
                        // Resposta de sucesso sem avanço de NSU (vazio anômalo / lote inconsistente):
                        // trata como transiente.
                        tentativas.Incrementar();
                        var proxima = _clock.UtcNow.Add(BackoffTransiente(tentativas.Valor));
                        _logger.Aviso($"Cliente {cliente.Id}: lote sem avanço de NSU (vazio/anômalo); backoff.");
                        await RegistrarAsync(cliente.Id, EstadoColeta.Drenando, proxima,
                            leaseExpiraEm, tentativas.Valor, "Lote anômalo",
                            MotivoDeFalhaColeta.LoteAnomalo, ct).ConfigureAwait(false);
                        return;
                    }

                    // A escrita do arquivo acontece ANTES de avançar o NSU; se a pasta de saída
                    // estiver indisponível (disco cheio/sem permissão), não avança e agenda retry.
                    LoteParaPersistir lote;
                    try
                    {
                        // Exceptions other than SaidaIndisponivelException, such as decoding
                        // errors, escape to DrenarAsync and are treated as unexpected failures.
                        lote = await PrepararLoteAsync(cliente.Cnpj, resposta, ct).ConfigureAwait(false);
                    }
                    catch (SaidaIndisponivelException)
                    {
                        tentativas.Incrementar();
                        var proxima = _clock.UtcNow.Add(BackoffTransiente(tentativas.Valor));
                        _logger.Aviso(
                            $"Cliente {cliente.Id}: pasta de saída indisponível (tentativa " +
                            $"{tentativas.Valor}); backoff agendado.");
                        await RegistrarAsync(cliente.Id, EstadoColeta.Drenando, proxima,
                            leaseExpiraEm, tentativas.Valor, "Saída indisponível",
                            MotivoDeFalhaColeta.SaidaIndisponivel, ct).ConfigureAwait(false);
                        return;
                    }

                    // The NSU advance and the batch go to the repository in a single call, with
                    // the state set to Drenando. A cycle that stops at the page ceiling is left in
                    // this state, because no RegistrarAsync runs on that exit.
                    await _coletaRepo.AvancarNsuComNotasAsync(cliente.Id, resposta.MaiorNsu,
                        EstadoColeta.Drenando, lote.Notas, lote.Eventos, ct).ConfigureAwait(false);
                    await _telemetria.RegistrarNotasColetadasAsync(lote.Notas.Count, ct)
                        .ConfigureAwait(false);
                    // The local NSU moves forward so the next request continues after this page.
                    // Zerar resets only the in-memory counter, so a later failure in the same
                    // cycle counts from 1 again.
                    ultNsu = resposta.MaiorNsu;
                    tentativas.Zerar();

                    // The pause also applies after the last page before the ceiling, and it takes
                    // the cancellation token so a stop can interrupt it.
                    await _delay.EsperarAsync(
                        TimeSpan.FromMilliseconds(_opcoes.IntervaloEntrePaginasMs), ct)
                        .ConfigureAwait(false);
                    break;
                }
                case StatusProcessamentoDFe.NenhumDocumentoLocalizado:
                    _logger.Info($"Cliente {cliente.Id} EM_DIA no NSU {ultNsu}.");
                    // Being up to date resets the persisted error count to 0 and passes a null
                    // reason, so no failure telemetry is emitted.
                    await RegistrarAsync(cliente.Id, EstadoColeta.EmDia, JanelaEmDia(),
                        leaseExpiraEm, 0, "NenhumDocumentoLocalizado", motivo: null, ct)
                        .ConfigureAwait(false);
                    return;
                case StatusProcessamentoDFe.Rejeicao:
                    await TratarRejeicaoAsync(cliente.Id, resposta.Erros, leaseExpiraEm,
                        tentativas.Valor, ct).ConfigureAwait(false);
                    return;
            }
            pagina++;
        }

        _logger.Aviso($"Cliente {cliente.Id}: teto de páginas por ciclo atingido; retoma no próximo tick.");
    }

    private async Task<LoteParaPersistir> PrepararLoteAsync(
        string cnpj, RespostaDFe resposta, CancellationToken ct)
    {
        // Capacity is sized for the whole batch even though event documents go to the other list.
        var notas = new List<NotaParaPersistir>(resposta.LoteDFe.Count);
        var eventos = new List<EventoParaPersistir>();
        foreach (var doc in resposta.LoteDFe)
        {
            // Only NFS-e and event documents are handled; others are logged and skipped, but
            // their NSU is still passed when the page commits.
            if (doc.TipoDocumento is not (TipoDocumentoDFe.Nfse or TipoDocumentoDFe.Evento))
            {
                _logger.Debug(
                    $"Documento tipo {doc.TipoDocumento} no NSU {doc.Nsu} ignorado nesta fase.");
                continue;
            }
            // Decoding runs once per kept document, before it is dispatched by type.
            var xmlBytes = _decoder.Decodificar(doc.ArquivoXml);
            if (doc.TipoDocumento == TipoDocumentoDFe.Nfse)
            {
                notas.Add(await _writer.PrepararAsync(cnpj, doc.Nsu, xmlBytes, ct).ConfigureAwait(false));
            }
            else
            {
                // Evento (cancelamento/substituição): vai para eventos, não para notas.
                eventos.Add(await _eventoWriter.PrepararAsync(cnpj, doc, xmlBytes, ct).ConfigureAwait(false));
            }
        }

        return new LoteParaPersistir(notas, eventos);
    }

    private async Task TratarRejeicaoAsync(
        int clienteId, IReadOnlyList<MensagemProcessamento> erros,
        DateTimeOffset? leaseExpiraEm, int tentativas, CancellationToken ct)
    {
        // The joined codes are used only in log messages. An empty error list yields an empty
        // string, and because no entry can match, the client is blocked rather than sent to
        // ErroCert.
        var codigos = string.Join(",", erros.Select(e => e.Codigo));
        if (EhRejeicaoDeCertificado(erros))
        {
            _logger.Info($"Cliente {clienteId} em ERRO_CERT por rejeição do ADN (códigos: {codigos}).");
            await RegistrarAsync(clienteId, EstadoColeta.ErroCert, JanelaErroCert(),
                leaseExpiraEm, tentativas, ultimoStatus: "Rejeicao/cert",
                motivo: MotivoDeFalhaColeta.RejeicaoCertificado, ct).ConfigureAwait(false);
        }
        else
        {
            _logger.Info($"Cliente {clienteId} BLOQUEADO por rejeição do ADN (códigos: {codigos}).");
            await RegistrarAsync(clienteId, EstadoColeta.Bloqueado, JanelaBloqueio(),
                leaseExpiraEm, tentativas, ultimoStatus: "Rejeicao",
                motivo: MotivoDeFalhaColeta.Rejeicao, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Matches the fragment "certificad" case-insensitively anywhere in a code or description. A
    /// description such as "Certificado vencido" qualifies, and one matching entry is enough.
    /// </summary>
    private static bool EhRejeicaoDeCertificado(IReadOnlyList<MensagemProcessamento> erros) =>
        erros.Any(e => e.Codigo.Contains("certificad", StringComparison.OrdinalIgnoreCase)
                    || e.Descricao.Contains("certificad", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Escolhe o certificado válido do cliente no store por thumbprint, preferindo o de
    /// validade mais longa.
    /// </summary>
    private async Task<string?> ThumbprintDoClienteAsync(int clienteId, CancellationToken ct)
    {
        // With no registered certificates the store is not read at all.
        var certificados = await _certRepo.ListarPorClienteAsync(clienteId, ct).ConfigureAwait(false);
        if (certificados.Count == 0)
        {
            return null;
        }

        // Lookup ignores thumbprint case; if the store lists a thumbprint twice, the later entry
        // overwrites the earlier one.
        var noStore = new Dictionary<string, CertInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var info in _storeReader.ListAll())
        {
            noStore[info.Thumbprint] = info;
        }

        // The instant is captured once, so every certificate is judged at the same moment. A
        // certificate that is still Expirando is accepted. Given two usable certificates, one
        // ending in 30 days and one in 200, the 200-day one is returned.
        var agora = _clock.UtcNow;
        // Thumbprints absent from the store, or whose health is neither Valido nor Expirando, are
        // dropped. Among the rest, the latest NotAfter wins, and null means no usable certificate.
        return certificados
            .Select(c => noStore.GetValueOrDefault(c.Thumbprint))
            .Where(info => info is not null && _health.Evaluate(info, agora) is CertStatus.Valido
                                                                           or CertStatus.Expirando)
            .OrderByDescending(info => info!.NotAfter)
            .Select(info => info!.Thumbprint)
            .FirstOrDefault();
    }

    /// <summary>
    /// Every status write in this class goes through here. ultimaColetaEm is stamped with the
    /// current clock, and failure telemetry is sent only when a reason is given. The repository
    /// write comes first, so if it throws, no telemetry is recorded.
    /// </summary>
    private async Task RegistrarAsync(
        int clienteId, EstadoColeta estado, DateTimeOffset? proximaConsultaEm,
        DateTimeOffset? leaseExpiraEm, int tentativasErro, string? ultimoStatus,
        MotivoDeFalhaColeta? motivo, CancellationToken ct)
    {
        await _coletaRepo.AtualizarAgendamentoAsync(clienteId, estado, proximaConsultaEm, leaseExpiraEm,
            tentativasErro, ultimoStatus, ultimaColetaEm: _clock.UtcNow, ct).ConfigureAwait(false);
        if (motivo is { } m)
        {
            await _telemetria.RegistrarFalhaAsync(m, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Backoff transiente da falha inesperada: agenda a próxima consulta a partir de
    /// <see cref="IClock.UtcNow"/>; após <c>MaxTentativasErro</c> tentativas, vai a
    /// <see cref="EstadoColeta.Bloqueado"/> como erro de programa
    /// (<see cref="MotivoDeFalhaColeta.FalhaInesperada"/>).
    /// </summary>
    private Task AgendarBackoffInesperadoAsync(
        int clienteId, int tentativa, DateTimeOffset? leaseExpiraEm, CancellationToken ct)
    {
        // Reaching the MaxTentativasErro ceiling blocks the client, with the same FalhaInesperada
        // reason as a retry. A ceiling of 1 blocks on the first unexpected failure.
        if (tentativa >= _opcoes.MaxTentativasErro)
        {
            return RegistrarAsync(clienteId, EstadoColeta.Bloqueado, JanelaBloqueio(), leaseExpiraEm,
                tentativa, "Falha inesperada (teto de tentativas)",
                MotivoDeFalhaColeta.FalhaInesperada, ct);
        }

        var proxima = _clock.UtcNow.Add(BackoffTransiente(tentativa));
        return RegistrarAsync(clienteId, EstadoColeta.Drenando, proxima, leaseExpiraEm,
            tentativa, "Falha inesperada", MotivoDeFalhaColeta.FalhaInesperada, ct);
    }

    /// <summary>
    /// Each window is measured from the current clock, not from the previous schedule.
    /// </summary>
    private DateTimeOffset JanelaEmDia() =>
        _clock.UtcNow.AddSeconds(_opcoes.JanelaEmDiaSegundos);

    private DateTimeOffset JanelaBloqueio() =>
        _clock.UtcNow.AddSeconds(_opcoes.JanelaBloqueioSegundos);

    private DateTimeOffset JanelaErroCert() =>
        _clock.UtcNow.AddSeconds(_opcoes.JanelaErroCertSegundos);

    /// <summary>Backoff exponencial limitado para falhas transientes.</summary>
    private TimeSpan BackoffTransiente(int tentativas)
    {
        var expoente = Math.Clamp(tentativas - 1, 0, 20);
        var segundos = Math.Min(
            _opcoes.BackoffTransienteInicialSegundos * Math.Pow(2, expoente),
            _opcoes.BackoffTransienteMaximoSegundos);
        return TimeSpan.FromSeconds(segundos);
    }

    /// <summary>
    /// Pairs the prepared notes and events of one page so they are persisted together with the NSU
    /// advance.
    /// </summary>
    private sealed record LoteParaPersistir(
        IReadOnlyList<NotaParaPersistir> Notas, IReadOnlyList<EventoParaPersistir> Eventos);

    /// <summary>Contador de tentativas de erro da drenagem; um objeto passado por referência ao
    /// laço, para o tratamento de exceções inesperadas de <see cref="DrenarAsync"/> saber quantas
    /// tentativas já ocorreram no ciclo.</summary>
    private sealed class ContadorTentativas(int inicial)
    {
        /// <summary>
        /// Starts at the persisted TentativasErro and changes only through Incrementar and Zerar.
        /// </summary>
        public int Valor { get; private set; } = inicial;

        public void Incrementar() => Valor++;

        public void Zerar() => Valor = 0;
    }
}
