/*
 * Serves as the UI's single entry point, turning screen actions into calls on the repositories and
 * remote services it receives. Clients are registered in two ways, from a certificate already
 * installed or from an imported PFX file, and both share one check before anything is written: an
 * Ambiente Nacional probe when needed, then registration in the server catalog. Only after that
 * check are the client, its certificate and an event saved. Collection commands for one client
 * rewrite the scheduling row through ReagendarAsync and change only its state and next query time.
 * Other areas cover session, dashboard, notes, output folder and zip export. The class holds no
 * mutable fields of its own, so all shared state lives in the injected repositories and services.
 */
using System.IO.Compression;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Servidor;
using ColetorNFSe.Core.Ui;
using ColetorNFSe.Infrastructure.Certificados;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Ui;

/// <summary>
/// Every field is readonly and set once in the constructor, so calls from the UI share nothing but
/// what the injected repositories and services hold.
/// </summary>
public sealed class UiGateway : IUiGateway
{
    /// <summary>
    /// One shared result, returned by pause, resume and force whenever the client id has no
    /// collection-state row.
    /// </summary>
    private static readonly ComandoColetaResultado ClienteSemEstado =
        new(false, "Este cliente não está mais disponível para coleta.");

    private readonly IClienteRepository _clientes;
    private readonly ICertificadoRepository _certificados;
    private readonly IColetaEstadoRepository _coleta;
    private readonly INotaRepository _notas;
    private readonly IEventoUiRepository _eventos;
    private readonly IConfiguracaoRepository _config;
    private readonly ICertificateImportService _import;
    private readonly IAppPaths _paths;
    private readonly IClock _clock;
    private readonly ICertificadoDescobertaService _descoberta;
    private readonly ICertificateStoreReader _store;
    private readonly CertificadoValidator _validator;
    private readonly ICertificateHealthService _saude;
    private readonly ILicenseService _licenca;
    private readonly ICatalogoSyncClient _catalogo;
    private readonly ISondadorDeNfse _sondador;
    private readonly ILeaseClient _lease;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// Engine and server options are read once from IOptions.Value at construction, so later
    /// changes to that configuration are not seen by this instance.
    /// </summary>
    private readonly EngineOptions _engine;
    private readonly ServidorOptions _servidor;
    /// <summary>
    /// Holds the update currently offered; both update methods read its Disponivel property on each
    /// call instead of keeping a copy.
    /// </summary>
    private readonly EstadoDaAtualizacao _atualizacao;
    private readonly IUpdateService _updates;

    /// <summary>
    /// Twenty-one dependencies arrive here, and ColetorOptions is unwrapped into its Engine and
    /// Servidor sections right away.
    /// </summary>
    public UiGateway(
        IClienteRepository clientes,
        ICertificadoRepository certificados,
        IColetaEstadoRepository coleta,
        INotaRepository notas,
        IEventoUiRepository eventos,
        IConfiguracaoRepository config,
        ICertificateImportService import,
        IAppPaths paths,
        IClock clock,
        ICertificadoDescobertaService descoberta,
        ICertificateStoreReader store,
        CertificadoValidator validator,
        ICertificateHealthService saude,
        ILicenseService licenca,
        ICatalogoSyncClient catalogo,
        ISondadorDeNfse sondador,
        ILeaseClient lease,
        ILocalLogger logger,
        IOptions<ColetorOptions> opcoes,
        EstadoDaAtualizacao atualizacao,
        IUpdateService updates)
    {
        _atualizacao = atualizacao;
        _updates = updates;
        _engine = opcoes.Value.Engine;
        _servidor = opcoes.Value.Servidor;
        _licenca = licenca;
        _catalogo = catalogo;
        _sondador = sondador;
        _lease = lease;
        _logger = logger;
        _clientes = clientes;
        _certificados = certificados;
        _coleta = coleta;
        _notas = notas;
        _eventos = eventos;
        _config = config;
        _import = import;
        _paths = paths;
        _clock = clock;
        _descoberta = descoberta;
        _store = store;
        _validator = validator;
        _saude = saude;
    }

    // ------------------------------------------------------------------
    // Cadastro de cliente a partir de certificado já instalado
    // ------------------------------------------------------------------

    public Task<IReadOnlyList<CertificadoDetectado>> ListarCertificadosDetectadosAsync(
        CancellationToken ct = default) => _descoberta.DescobrirAsync(ct);

    /// <summary>
    /// Wraps a synchronous read in a completed task and passes only the version and the mandatory
    /// flag to the screen, or null when nothing is pending.
    /// </summary>
    public Task<AtualizacaoUi?> ObterAtualizacaoAsync(CancellationToken ct = default)
    {
        var disponivel = _atualizacao.Disponivel;
        return Task.FromResult<AtualizacaoUi?>(
            disponivel is null ? null : new AtualizacaoUi(disponivel.Versao, disponivel.Obrigatoria));
    }

    /// <summary>
    /// Checks Disponivel again rather than trusting the screen, so a stale button with no pending
    /// update gets a refusal and the update service is never called.
    /// </summary>
    public Task<ResultadoDaAtualizacao> AplicarAtualizacaoAsync(CancellationToken ct = default)
    {
        var disponivel = _atualizacao.Disponivel;
        return disponivel is null
            ? Task.FromResult(new ResultadoDaAtualizacao(false, "Não há atualização pendente para instalar."))
            : _updates.AplicarAsync(disponivel, ct);
    }

    public async Task<RegistrarCertificadoInstaladoResultado> RegistrarClienteDeCertificadoInstaladoAsync(
        string thumbprint,
        string? apelido,
        CancellationToken ct = default)
    {
        // Recarrega o certificado do store a partir do thumbprint.
        using var cert = _store.Find(thumbprint);
        // A null result means the thumbprint is no longer found in the store, reported with the
        // CertificadoInvalido motive.
        if (cert is null)
        {
            return new RegistrarCertificadoInstaladoResultado(
                false, "O certificado não está mais instalado neste computador.",
                Cliente: null, Motivo: "CertificadoInvalido", PlanoCheio: null);
        }

        // Either a failure code or a null info rejects the certificate. MotivoDeCertificado keeps
        // CnpjNaoIdentificado apart and maps every other failure to CertificadoInvalido.
        var (falha, info) = _validator.Validar(cert);
        if (falha != CertImportFalha.Nenhuma || info is null)
        {
            return new RegistrarCertificadoInstaladoResultado(
                false, MensagemDeRecusaDeCadastro(falha), Cliente: null,
                Motivo: MotivoDeCertificado(falha).ToString(), PlanoCheio: null);
        }
        // A certificate can pass validation without a holder CNPJ, but the client is looked up and
        // stored by CNPJ, so it is refused here.
        if (info.TitularCnpj is null)
        {
            return new RegistrarCertificadoInstaladoResultado(
                false, MensagemDeRecusaDeCadastro(CertImportFalha.CnpjNaoIdentificado),
                Cliente: null, Motivo: "CnpjNaoIdentificado", PlanoCheio: null);
        }

        var cnpj = info.TitularCnpj;
        var existente = await _clientes.ObterPorCnpjAsync(cnpj, ct).ConfigureAwait(false);
        // A saved razão social wins over the name read from the certificate. The certificate name
        // is used only for a CNPJ not yet on file.
        var razaoSocial = existente?.RazaoSocial
                          ?? IcpBrasil.NomeDoTitular(cert);
        // A nickname passed in replaces the saved one, and a null keeps the saved one. The name
        // sent to the catalog then falls back from nickname to razão social to CNPJ, so with no
        // nickname and no saved record the holder name is sent.
        var apelidoFinal = apelido ?? existente?.Apelido;

        // A mesma validação da importação por arquivo, antes de gravar qualquer coisa.
        var validacao = await ValidarAntesDeCadastrarAsync(
            existente, thumbprint, cnpj, apelidoFinal ?? razaoSocial ?? cnpj, ct).ConfigureAwait(false);
        if (validacao.Recusa is { } recusa)
        {
            return new RegistrarCertificadoInstaladoResultado(
                false, recusa.Mensagem, Cliente: null, Motivo: recusa.Motivo.ToString(),
                PlanoCheio: recusa.PlanoCheio);
        }

        // The client is written first because the certificate row needs its id. The server id
        // confirmed by the catalog is saved with the client.
        var clienteId = await _clientes.InserirOuAtualizarAsync(
            cnpj, razaoSocial, apelidoFinal, validacao.ServidorId, ct).ConfigureAwait(false);
        await _certificados.InserirOuAtualizarAsync(info, clienteId, ct).ConfigureAwait(false);
        await _eventos.RegistrarAsync("CertificadoRegistrado", cnpj,
            "Cliente cadastrado a partir de um certificado já instalado neste computador.",
            ct: ct).ConfigureAwait(false);

        // A newly registered client may have no collection-state row yet, so EstadoInicial fills
        // in. The note count is set to 0 here rather than counted.
        var estado = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        var item = new ClienteDashboard(
            clienteId, cnpj, apelidoFinal, razaoSocial,
            estado is null ? EstadoInicial() : MapeamentoUi.Estado(estado),
            NotasNaCompetencia: 0,
            Certificado: MapeamentoUi.Saude(info, _saude, _clock));

        return new RegistrarCertificadoInstaladoResultado(
            true, null, item, Motivo: "Nenhum", PlanoCheio: null);
    }

    /// Checa a existência do CNPJ no Ambiente Nacional (quando preciso) e o cadastro
    /// no catálogo do servidor. Cada falha vira motivo estruturado e mensagem.
    private async Task<ValidacaoDoCadastro> ValidarAntesDeCadastrarAsync(
        Cliente? existente, string thumbprint, string cnpj, string apelido,
        CancellationToken ct)
    {
        // Cliente ativo e já confirmado pelo servidor: o Ambiente Nacional não é
        // consultado de novo, só o catálogo.
        if (!PrecisaSondarOAdn(existente))
        {
            // Example: a saved client that is active and has a ServidorId skips the probe and goes
            // straight to catalog registration.
            return await CadastrarNoCatalogoAsync(cnpj, apelido, ct).ConfigureAwait(false);
        }

        // TemNotas moves on to the catalog. SemNotas is logged and refused.
        // NaoFoiPossivelVerificar is refused with no log line.
        var sondagem = await _sondador.SondarAsync(thumbprint, cnpj, ct).ConfigureAwait(false);
        switch (sondagem)
        {
            case ResultadoDaSondagem.TemNotas:
                break;
            case ResultadoDaSondagem.SemNotas:
                _logger.Info($"Cadastro recusado: o CNPJ {cnpj} não tem NFS-e no Ambiente Nacional.");
                return Recusar(MotivoDaRecusa.SemNotasNoAdn,
                    "Este CNPJ não tem nenhuma nota fiscal de serviço no Ambiente Nacional.");
            case ResultadoDaSondagem.NaoFoiPossivelVerificar:
                return Recusar(MotivoDaRecusa.NaoFoiPossivelVerificar,
                    "Não foi possível falar com o Ambiente Nacional para verificar este CNPJ.");
        }

        return await CadastrarNoCatalogoAsync(cnpj, apelido, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A refusal never carries a server id. The plan limit is passed only by the LIMITE_DE_CLIENTES
    /// branch.
    /// </summary>
    private static ValidacaoDoCadastro Recusar(
        MotivoDaRecusa motivo, string mensagem, LimiteDePlano? limite = null)
        => new(new Recusa(motivo, mensagem, limite), ServidorId: null);

    /// <summary>
    /// The probe is needed when there is no local record, when the record is inactive, or when it
    /// has no server id. Any one of the three is enough.
    /// </summary>
    private static bool PrecisaSondarOAdn(Cliente? existente)
        => existente is null || !existente.Ativo || existente.ServidorId is null;

    /// <summary>
    /// A success returns the catalog id. The catch clauses run in order, so the two filtered
    /// ServidorRecusouException clauses must come before the unfiltered one, which takes every
    /// other code. Only the plan limit gets its own motive; every other mapped failure reports
    /// ServidorIndisponivel. Exception types not listed here propagate to the caller.
    /// </summary>
    private async Task<ValidacaoDoCadastro> CadastrarNoCatalogoAsync(
        string cnpj, string apelido, CancellationToken ct)
    {
        try
        {
            var confirmado = await _catalogo.CadastrarAsync(cnpj, apelido, ct).ConfigureAwait(false);
            return new ValidacaoDoCadastro(null, confirmado.Id);
        }
        catch (SemSessaoException)
        {
            return Recusar(MotivoDaRecusa.ServidorIndisponivel, "Entre na sua conta para cadastrar clientes.");
        }
        catch (ServidorRecusouException e) when (e.Codigo == "LIMITE_DE_CLIENTES")
        {
            // The trace id goes to the local log so the server-side refusal can be matched later.
            _logger.Aviso($"Cadastro recusado: o plano encheu. traceId={e.TraceId}");
            return Recusar(MotivoDaRecusa.LimiteDoPlano,
                "Seu plano já está com todas as vagas de cliente ocupadas.", e.LimiteDePlano);
        }
        catch (ServidorRecusouException e) when (e.Codigo == "VALIDACAO")
        {
            _logger.Aviso($"Cadastro recusado pelo servidor: {e.Codigo}. traceId={e.TraceId}");
            return Recusar(MotivoDaRecusa.ServidorIndisponivel,
                "O servidor recusou este CNPJ. Confira o número do documento.");
        }
        catch (ServidorRecusouException e)
        {
            _logger.Aviso($"Cadastro recusado pelo servidor: {e.Codigo}. traceId={e.TraceId}");
            // For codes with no specific handling, the server code and trace id are shown to the
            // user as a support reference.
            return Recusar(MotivoDaRecusa.ServidorIndisponivel,
                $"Não foi possível cadastrar no servidor ({e.Codigo}). Código de suporte: {e.TraceId}.");
        }
        catch (ServidorIndisponivelException e)
        {
            _logger.Aviso("Cadastro adiado: servidor de controle inacessível.", e);
            return Recusar(MotivoDaRecusa.ServidorIndisponivel,
                "Sem conexão com o servidor. O cadastro precisa dele para valer em todas as suas máquinas.");
        }
    }

    // ------------------------------------------------------------------
    // Sessão — login, estado e logout
    // ------------------------------------------------------------------

    public async Task<LoginResultadoUi> LoginAsync(
        string email, string senha, CancellationToken ct = default)
    {
        // A failed login returns the service's generic reason and trace id, records no event and
        // skips the catalog sync.
        var resultado = await _licenca.LoginAsync(email, senha, ct).ConfigureAwait(false);
        if (!resultado.Sucesso)
        {
            return new LoginResultadoUi(false, resultado.MotivoGenerico, resultado.TraceId);
        }

        // The session event is written only after a successful login.
        await _eventos.RegistrarAsync("SessaoIniciada", null, "Sessão iniciada neste computador.", ct: ct).ConfigureAwait(false);

        // O catálogo entra logo depois do login: cliente que o escritório já
        // havia cadastrado aparece na lista sem esperar o próximo ciclo do
        // worker nem exigir que ele abra a tela de certificados.
        try
        {
            // Only ServidorException is caught, and it is logged. The login still reports success
            // because the worker retries the sync.
            await _catalogo.SincronizarAsync(ct).ConfigureAwait(false);
        }
        catch (ServidorException e)
        {
            _logger.Aviso("Catálogo não sincronizou logo após o login; o worker tentará de novo.", e);
        }

        return new LoginResultadoUi(true, null, null);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The logout call finishes before the event is recorded, so a logout that throws leaves no
        // "SessaoEncerrada" event.
        await _licenca.LogoutAsync(ct).ConfigureAwait(false);
        await _eventos.RegistrarAsync("SessaoEncerrada", null, "Sessão encerrada neste computador.", ct: ct).ConfigureAwait(false);
    }

    public async Task<SessaoUi> ObterSessaoAsync(CancellationToken ct = default)
    {
        // Maps the session for the screen. The grace period comes from the server options, not
        // from the session, and the mode goes out as its enum name.
        var atual = await _licenca.ObterSessaoAsync(ct).ConfigureAwait(false);
        return new SessaoUi(
            atual.Logado,
            atual.Email,
            atual.CnpjEscritorio,
            atual.Papel,
            atual.Modo.ToString(),
            atual.UltimoContatoOk,
            atual.DeviceRevogado,
            _servidor.JanelaDeGracaDias,
            atual.Plano,
            atual.Assinatura);
    }

    // ------------------------------------------------------------------
    // Visão geral
    // ------------------------------------------------------------------

    public async Task<DashboardSnapshot> ObterDashboardAsync(CancellationToken ct = default)
    {
        // Only active clients appear, so clients removed through RemoverClienteAsync drop out of
        // this list. The competência is the current month in UTC, formatted year-month.
        var clientes = await _clientes.ListarAtivosAsync(ct).ConfigureAwait(false);
        var competencia = _clock.UtcNow.ToString("yyyy-MM");

        var lista = new List<ClienteDashboard>(clientes.Count);
        foreach (var cliente in clientes)
        {
            // Each client costs three sequential repository reads, so ten clients mean thirty
            // awaited queries per snapshot.
            var estado = await _coleta.ObterAsync(cliente.Id, ct).ConfigureAwait(false);
            var certificados = await _certificados.ListarPorClienteAsync(cliente.Id, ct).ConfigureAwait(false);
            var contagem = await _notas.ContarPorClienteECompetenciaAsync(cliente.Id, competencia, ct).ConfigureAwait(false);

            // O mais ruim prevalece: um vencido num cliente ainda "Ok" some da
            // barra de aviso. Empate fica com o que vence por último.
            var pior = certificados
                .OrderBy(c => PrioridadeDeSaude(c.Status))
                .ThenByDescending(c => c.NotAfter)
                .FirstOrDefault();
            // A client with no certificates shows no health badge. This uses the Saude overload
            // that takes the stored certificate and the clock only.
            var saude = pior is null ? null : MapeamentoUi.Saude(pior, _clock);

            lista.Add(new ClienteDashboard(
                cliente.Id,
                cliente.Cnpj,
                cliente.Apelido,
                cliente.RazaoSocial,
                estado is null ? EstadoInicial() : MapeamentoUi.Estado(estado),
                contagem,
                saude));
        }

        // The revision is always 0 in this snapshot.
        return new DashboardSnapshot(lista, Revisao: 0);
    }

    /// <summary>
    /// A lower number means worse health. Example: a client with one Vencido (1) and one Ok
    /// certificate (3) shows the Vencido one. Two Vencido certificates fall to the later NotAfter.
    /// </summary>
    private static int PrioridadeDeSaude(CertStatus status) => status switch
    {
        CertStatus.Revogado => 0,
        CertStatus.Vencido => 1,
        CertStatus.Expirando => 2,
        _ => 3
    };

    // ------------------------------------------------------------------
    // Notas
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<NotaResumo>> ListarNotasAsync(
        int clienteId, string? competencia = null, CancellationToken ct = default)
    {
        // If the client is gone, its notes are still listed, mapped against an empty CNPJ.
        var cliente = await _clientes.ObterPorIdAsync(clienteId, ct).ConfigureAwait(false);
        var cnpjCliente = cliente?.Cnpj ?? string.Empty;

        // The competência, null included, is passed straight to the repository, which decides how
        // to filter.
        var notas = await _notas.ListarPorClienteAsync(clienteId, competencia, ct).ConfigureAwait(false);
        return notas.Select(n => MapeamentoUi.Nota(n, cnpjCliente)).ToList();
    }

    public Task<IReadOnlyList<string>> ListarCompetenciasAsync(
        int clienteId, CancellationToken ct = default) =>
        _notas.ListarCompetenciasAsync(clienteId, ct);

    // ------------------------------------------------------------------
    // Eventos
    // ------------------------------------------------------------------

    public Task<IReadOnlyList<EventoUi>> ListarEventosRecentesAsync(
        long desdeId, CancellationToken ct = default) =>
        _eventos.ListarRecentesAsync(desdeId, 100, ct);

    // ------------------------------------------------------------------
    // Certificados
    // ------------------------------------------------------------------

    public async Task<ImportarCertificadoResultado> ImportarCertificadoAsync(
        ImportarCertificadoComando comando, CancellationToken ct = default)
    {
        // The import service receives the raw PFX bytes, the password and the CNPJ typed by the
        // user. Its failures use MensagemDeRecusa, the file-oriented wording that also covers
        // CnpjDivergente.
        var resultado = await _import.ImportAsync(comando.PfxBytes, comando.Senha, comando.Cnpj, ct).ConfigureAwait(false);
        if (!resultado.Sucesso || resultado.Certificado is null)
        {
            var motivoErro = MotivoDeCertificado(resultado.Falha);
            return new ImportarCertificadoResultado(
                false,
                MensagemDeRecusa(resultado.Falha),
                Cliente: null,
                Motivo: motivoErro.ToString(),
                PlanoCheio: null);
        }

        // Importar sozinho não cadastra: o cliente passa pela mesma validação do
        // cadastro a partir do certificado instalado antes de ser gravado.
        var info = resultado.Certificado;
        // The saved client is looked up by the CNPJ from the command, and that CNPJ is also the
        // one sent to the probe and the catalog.
        var existenteDoPfx = await _clientes.ObterPorCnpjAsync(comando.Cnpj, ct).ConfigureAwait(false);
        var validacao = await ValidarAntesDeCadastrarAsync(
            existenteDoPfx, info.Thumbprint, comando.Cnpj,
            comando.Apelido ?? comando.RazaoSocial ?? comando.Cnpj, ct).ConfigureAwait(false);
        if (validacao.Recusa is { } recusa)
        {
            return new ImportarCertificadoResultado(
                false, recusa.Mensagem, Cliente: null,
                Motivo: recusa.Motivo.ToString(), PlanoCheio: recusa.PlanoCheio);
        }

        // Razão social and nickname are taken from the command as given. Unlike the
        // installed-certificate path, nothing falls back to the saved record's values.
        var clienteId = await _clientes.InserirOuAtualizarAsync(
            comando.Cnpj, comando.RazaoSocial, comando.Apelido, validacao.ServidorId, ct).ConfigureAwait(false);
        await _certificados.InserirOuAtualizarAsync(info, clienteId, ct).ConfigureAwait(false);
        await _eventos.RegistrarAsync("CertificadoImportado", comando.Cnpj, "Certificado importado com sucesso.", ct: ct).ConfigureAwait(false);

        var estado = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        // Built like the installed-certificate item: initial state when no row exists, a note
        // count of 0, and health from the imported info.
        var item = new ClienteDashboard(
            clienteId,
            comando.Cnpj,
            comando.Apelido,
            comando.RazaoSocial,
            estado is null ? EstadoInicial() : MapeamentoUi.Estado(estado),
            0,
            MapeamentoUi.Saude(info, _saude, _clock));

        return new ImportarCertificadoResultado(
            true,
            null,
            item,
            Motivo: "Nenhum",
            PlanoCheio: null);
    }

    // ------------------------------------------------------------------
    // Coleta por cliente
    // ------------------------------------------------------------------

    public async Task<ComandoColetaResultado> PausarClienteAsync(
        int clienteId, CancellationToken ct = default)
    {
        // Pausing keeps the saved next query time, and an already paused client is paused again
        // and still reports success.
        var estado = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        if (estado is null)
        {
            return ClienteSemEstado;
        }

        await ReagendarAsync(estado, EstadoColeta.Pausado, estado.ProximaConsultaEm, ct).ConfigureAwait(false);
        return new ComandoColetaResultado(true);
    }

    public async Task<ComandoColetaResultado> RetomarClienteAsync(
        int clienteId, CancellationToken ct = default)
    {
        var estado = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        if (estado is null)
        {
            return ClienteSemEstado;
        }
        // Resume is allowed only from Pausado. Any other state is refused so a running client's
        // schedule is left alone.
        if (estado.Estado != EstadoColeta.Pausado)
        {
            return new ComandoColetaResultado(false, "Este cliente não está pausado.");
        }

        // Resuming moves the client to Drenando and clears the next query time.
        await ReagendarAsync(estado, EstadoColeta.Drenando, null, ct).ConfigureAwait(false);
        return new ComandoColetaResultado(true);
    }

    public Task<int> ContarNotasDoClienteAsync(int clienteId, CancellationToken ct = default) =>
        _notas.ContarPorClienteAsync(clienteId, ct);

    public async Task<RemoverClienteResultado> RemoverClienteAsync(int clienteId, CancellationToken ct = default)
    {
        // A missing client returns the "ServidorIndisponivel" motive string, the same one used
        // when the server fails.
        var cliente = await _clientes.ObterPorIdAsync(clienteId, ct).ConfigureAwait(false);
        if (cliente is null)
        {
            return new RemoverClienteResultado(
                false, "Este cliente não está mais disponível.", "ServidorIndisponivel", Plano: null);
        }

        // This snapshot is read before any change. The rollback in the catch block restores from
        // it.
        var estadoAnterior = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        var pausou = false;

        try
        {
            // Id salvo é preferido; sem ele, o catálogo é ressincronizado para descobri-lo.
            var servidorId = cliente.ServidorId is { } salvo
                ? salvo
                : await DescobrirServidorIdAsync(clienteId, ct).ConfigureAwait(false);

            // Pausa a coleta antes de soltar o lease.
            if (estadoAnterior is not null)
            {
                // The pause is written before the lease is released and the catalog entry removed.
                // The pausou flag records that it happened, so the catch block restores only what
                // was actually changed.
                await ReagendarAsync(estadoAnterior, EstadoColeta.Pausado, estadoAnterior.ProximaConsultaEm, ct).ConfigureAwait(false);
                pausou = true;
            }

            // O lease é solto antes da remoção no catálogo.
            await _lease.LiberarAsync(cliente.Cnpj, _licenca.DeviceId, ct).ConfigureAwait(false);

            // Sem id do servidor, a remoção fica só local.
            PlanoDaConta? plano = null;
            // When no server id is known even after a resync, the catalog is not called and the
            // returned plan stays null.
            if (servidorId is { } id)
            {
                plano = await _catalogo.RemoverAsync(id, ct).ConfigureAwait(false);
            }

            // The client is marked inactive rather than deleted. The event text says that
            // downloaded notes remain.
            await _clientes.InativarAsync(clienteId, ct).ConfigureAwait(false);
            await _eventos.RegistrarAsync("ClienteRemovido", cliente.Cnpj,
                "Cliente removido da lista. As notas já baixadas continuam no aplicativo e na pasta.",
                ct: ct).ConfigureAwait(false);

            return new RemoverClienteResultado(true, null, "Nenhum", plano);
        }
        catch (ServidorException e)
        {
            // Desfazer deixa o cliente exatamente como estava antes do clique.
            if (pausou && estadoAnterior is not null)
            {
                // Writes back the previous state and next query time, with the other scheduling
                // fields taken from the same snapshot.
                await ReagendarAsync(estadoAnterior, estadoAnterior.Estado,
                    estadoAnterior.ProximaConsultaEm, ct).ConfigureAwait(false);
            }

            // Only ServidorException leads to this rollback. Any other exception leaves the try
            // block with no state restored.
            _logger.Aviso($"Remoção do cliente {cliente.Cnpj} abortada: o servidor não confirmou.", e);
            return new RemoverClienteResultado(false,
                "Sem conexão com o servidor. O cliente continua na sua lista e nada foi alterado.",
                "ServidorIndisponivel", Plano: null);
        }
    }

    /// Recupera o id do catálogo no servidor para clientes gravados sem ele:
    /// ressincroniza o catálogo e relê o cliente local.
    private async Task<long?> DescobrirServidorIdAsync(int clienteId, CancellationToken ct)
    {
        // A ServidorException thrown by this sync reaches the catch in RemoverClienteAsync before
        // anything was paused, so nothing is restored there.
        await _catalogo.SincronizarAsync(ct).ConfigureAwait(false);
        var atualizado = await _clientes.ObterPorIdAsync(clienteId, ct).ConfigureAwait(false);
        return atualizado?.ServidorId;
    }

    public async Task<ComandoColetaResultado> ForcarColetaAsync(
        int clienteId, CancellationToken ct = default)
    {
        // Checks in order: a row must exist, the client must not be paused, and the minimum
        // interval since the last collection must have passed.
        var estado = await _coleta.ObterAsync(clienteId, ct).ConfigureAwait(false);
        if (estado is null)
        {
            return ClienteSemEstado;
        }
        if (estado.Estado == EstadoColeta.Pausado)
        {
            return new ComandoColetaResultado(false, "Este cliente está pausado. Retome-o para voltar a coletar.");
        }

        // A negative configured minimum is clamped to zero, which turns the throttle off.
        var intervalo = TimeSpan.FromSeconds(Math.Max(0, _engine.ForcarColetaIntervaloMinimoSegundos));
        // A client that has never collected (null UltimaColetaEm) skips the throttle.
        if (estado.UltimaColetaEm is { } ultimaColeta && _clock.UtcNow - ultimaColeta < intervalo)
        {
            // Example: a 60 s minimum and a last collection 45.2 s ago leave 14.8 s, rounded up to
            // 15 and sent back for the screen to show.
            var faltante = (int)Math.Ceiling((intervalo - (_clock.UtcNow - ultimaColeta)).TotalSeconds);
            return new ComandoColetaResultado(false,
                "Este cliente coletou há pouco. Aguarde antes de forçar outra coleta.",
                faltante);
        }

        // Devolve a sondagem imediata sem tocar no cursor: a partir
        // daqui o ciclo normal segue do ponto exato em que estava.
        await ReagendarAsync(estado, estado.Estado, _clock.UtcNow, ct).ConfigureAwait(false);
        return new ComandoColetaResultado(true);
    }

    /// <summary>
    /// Only the state and the next query time change. Lease expiry, error count, last processing
    /// status and last collection time are written back from the snapshot passed in, so they hold
    /// whatever was read before the call.
    /// </summary>
    private Task ReagendarAsync(
        ColetaEstado estado,
        EstadoColeta novoEstado,
        DateTimeOffset? proximaConsultaEm,
        CancellationToken ct) =>
        _coleta.AtualizarAgendamentoAsync(
            estado.ClienteId,
            novoEstado,
            proximaConsultaEm,
            estado.LeaseExpiraEm,
            estado.TentativasErro,
            estado.UltimoStatusProcessamento,
            estado.UltimaColetaEm,
            ct);

    // ------------------------------------------------------------------
    // Pasta de saída
    // ------------------------------------------------------------------

    public async Task<DefinirPastaSaidaResultado> DefinirPastaSaidaAsync(
        string caminho, CancellationToken ct = default)
    {
        // Only the normalized form is probed, saved and returned. The raw text from the screen is
        // used only for this check.
        var validada = LayoutPastaSaida.ValidarRaiz(caminho);
        if (!validada.Ok || validada.Normalizada is null)
        {
            return new DefinirPastaSaidaResultado(false, null, validada.MotivoGenerico);
        }

        // Validar o texto não basta: um caminho válido ainda pode ter a gravação
        // negada pelo Windows.
        var erroDeGravacao = await VerificarQueDaParaGravarAsync(validada.Normalizada, ct).ConfigureAwait(false);
        if (erroDeGravacao is not null)
        {
            return new DefinirPastaSaidaResultado(false, null, erroDeGravacao);
        }

        // The setting is saved only after the write probe has succeeded.
        await _config.DefinirAsync(ChavesConfiguracao.PastaSaida, validada.Normalizada, ct).ConfigureAwait(false);

        // O caminho normalizado sai na resposta: é com ele que a tela grava e exibe.
        return new DefinirPastaSaidaResultado(true, validada.Normalizada, null);
    }

    /// O teste de verdade: criar a pasta e deixar um arquivo escrito nela. O arquivo
    /// nasce vazio e é apagado em seguida — a pasta é onde a coleta vai depositar o XML,
    /// então confirmar a gravação é confirmar o que de fato importa.
    private async Task<string?> VerificarQueDaParaGravarAsync(string pasta, CancellationToken ct)
    {
        // The GUID in "N" format (32 hex digits) keeps the probe name from clashing with any file
        // already in the folder.
        var sonda = Path.Combine(pasta, $".coletor-escrita-{Guid.NewGuid():N}.tmp");
        try
        {
            // Creates the folder if it is missing, so picking a folder that does not exist yet
            // works.
            Directory.CreateDirectory(pasta);
            await File.WriteAllBytesAsync(sonda, Array.Empty<byte>(), ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.Aviso($"Pasta de saída recusada: não foi possível gravar em '{pasta}'.", e);
            return "Não foi possível gravar nesta pasta. Verifique se ela existe e se você tem permissão.";
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup also runs after a
            // failed write. Any other delete error except cancellation is ignored.
            try { File.Delete(sonda); }
            catch (Exception e) when (e is not OperationCanceledException) { }
        }
    }

    public async Task<string> ObterPastaSaidaAsync(CancellationToken ct = default)
    {
        // An empty or whitespace-only setting falls back to the app's XML folder. A saved value is
        // trimmed before use.
        var salva = await _config.ObterAsync(ChavesConfiguracao.PastaSaida, ct).ConfigureAwait(false);

        // Vazio e padrão apontam para o mesmo: a pasta do aplicativo.
        return string.IsNullOrWhiteSpace(salva) ? _paths.XmlOutputDirectory : salva.Trim();
    }

    // ------------------------------------------------------------------
    // Abrir a pasta de XMLs
    // ------------------------------------------------------------------

    public async Task<AbrirPastaResultado> ObterPastaDoClienteAsync(
        int clienteId, string competencia, CancellationToken ct = default)
    {
        // A competência vai direto para o nome da pasta: não sai do app sem checagem.
        if (!LayoutPastaSaida.EhCompetenciaValida(competencia))
        {
            return new AbrirPastaResultado(false, null, "Mês inválido para abrir a pasta.");
        }

        // The client must exist, and its CNPJ is read from storage, not from the screen.
        var cliente = await _clientes.ObterPorIdAsync(clienteId, ct).ConfigureAwait(false);
        if (cliente is null)
        {
            return new AbrirPastaResultado(false, null, "Este cliente não está mais disponível.");
        }

        // A pasta é a fronteira dura contra caminho inventado: o CNPJ é conferido
        // mais uma vez antes de compor.
        var cnpjSeguro = LayoutPastaSaida.SoDigitos(cliente.Cnpj);
        // After keeping only digits, anything other than 14 digits is refused, so the path is
        // built only from a well-formed CNPJ.
        if (cnpjSeguro.Length != 14)
        {
            return new AbrirPastaResultado(false, null, "O CNPJ deste cliente é inválido.");
        }

        // The root comes from ObterPastaSaidaAsync, so the default folder applies when no setting
        // is saved.
        var raiz = await ObterPastaSaidaAsync(ct).ConfigureAwait(false);
        var pasta = LayoutPastaSaida.PastaDaCompetencia(raiz, cnpjSeguro, competencia);
        // A path is returned only if the folder already exists, so the screen never opens a folder
        // that does not exist.
        if (!Directory.Exists(pasta))
        {
            return new AbrirPastaResultado(false, null, "Ainda não há XMLs deste cliente neste mês.");
        }

        return new AbrirPastaResultado(true, pasta, null);
    }

    // ------------------------------------------------------------------
    // Exportar notas
    // ------------------------------------------------------------------

    public async Task<ExportarNotasResultado> ExportarNotasAsync(
        int clienteId, IReadOnlyList<string> chaves, string caminhoDestino, CancellationToken ct = default)
    {
        // An empty selection is refused before any database lookup.
        if (chaves.Count == 0)
        {
            return new ExportarNotasResultado(false, null, 0, 0, "Selecione ao menos uma nota para exportar.");
        }

        // A chave vem da tela, mas o arquivo só sai daqui se ela bater no banco:
        // montar o caminho a partir do texto da interface abriria travessia livre.
        var encontrados = new List<string>(chaves.Count);
        var faltantes = 0;
        // Duplicate keys are removed with an ordinal comparison. Example: keys [A, A, B] with B
        // unknown gives one path found and one missing.
        foreach (var chave in chaves.Distinct(StringComparer.Ordinal))
        {
            var nota = await _notas.ObterPorChaveAcessoAsync(clienteId, chave, ct).ConfigureAwait(false);
            // A key counts as found only if the note belongs to this client and its file exists on
            // disk. Otherwise it adds to the missing count.
            if (nota is not null && File.Exists(nota.CaminhoArquivo))
            {
                encontrados.Add(nota.CaminhoArquivo);
            }
            else
            {
                faltantes++;
            }
        }

        // If nothing was found, no zip is created and the missing count is reported.
        if (encontrados.Count == 0)
        {
            return new ExportarNotasResultado(false, null, 0, faltantes,
                "Nenhum dos XMLs selecionados foi encontrado no disco. Eles podem ter sido movidos ou apagados.");
        }

        try
        {
            // The compression runs on the thread pool. The token only stops it from starting, not
            // a zip already in progress. Only IO and access errors are turned into a message, and
            // other exceptions propagate.
            await Task.Run(() => Compactar(encontrados, caminhoDestino), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.Aviso("Não foi possível escrever o .zip de exportação.", e);
            return new ExportarNotasResultado(false, null, 0, faltantes,
                "Não foi possível salvar o arquivo. Verifique a pasta escolhida.");
        }

        return new ExportarNotasResultado(true, caminhoDestino, encontrados.Count, faltantes);
    }

    private static void Compactar(IReadOnlyList<string> caminhos, string destino)
    {
        // GetFullPath resolves a relative destination against the current directory before its
        // parent folder is created.
        var pasta = Path.GetDirectoryName(Path.GetFullPath(destino));
        if (!string.IsNullOrEmpty(pasta))
        {
            Directory.CreateDirectory(pasta);
        }

        // Create mode opens the file as a new file, so an existing file at the destination raises
        // IOException, which ExportarNotasAsync reports as a save failure.
        using var zip = ZipFile.Open(destino, ZipArchiveMode.Create);
        foreach (var caminho in caminhos)
        {
            // O arquivo pode ter sumido entre a consulta do caminho e a gravação
            // (pasta movida, antivírus). Uma nota ausente não pode derrubar a
            // exportação inteira: as que ficaram saem no .zip.
            try
            {
                // Entries are named by file name only, without the folder structure.
                zip.CreateEntryFromFile(caminho, Path.GetFileName(caminho), CompressionLevel.Optimal);
            }
            catch (IOException e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                // Movida/removida durante a exportação: pula esta nota e
                // continua com as demais.
            }
        }
    }

    // ------------------------------------------------------------------
    // helpers
    // ------------------------------------------------------------------

    private static EstadoColetaDto EstadoInicial() =>
        new(EstadoColeta.Drenando.ToString(), 0L, null, null, null, 0);

    /// <summary>
    /// Only CnpjNaoIdentificado gets its own motive, and every other failure reports
    /// CertificadoInvalido.
    /// </summary>
    private static MotivoDaRecusa MotivoDeCertificado(CertImportFalha falha) =>
        falha == CertImportFalha.CnpjNaoIdentificado
            ? MotivoDaRecusa.CnpjNaoIdentificado
            : MotivoDaRecusa.CertificadoInvalido;

    /// <summary>
    /// Wording for certificates found in the store. CnpjDivergente has no case here and gets the
    /// default message.
    /// </summary>
    private static string MensagemDeRecusaDeCadastro(CertImportFalha falha) => falha switch
    {
        CertImportFalha.NaoEhIcpBrasil => "O certificado não é ICP-Brasil.",
        CertImportFalha.SemClientAuthentication => "O certificado não serve para autenticação de cliente.",
        CertImportFalha.ForaDaValidade => "O certificado está fora da validade. Renove-o para coletar as notas.",
        CertImportFalha.SemChavePrivada => "A chave privada deste certificado não está disponível neste computador.",
        CertImportFalha.CnpjNaoIdentificado => "Não foi possível identificar o CNPJ do certificado.",
        _ => "Não foi possível usar este certificado."
    };

    /// <summary>
    /// Wording for PFX imports: a missing private key is blamed on the file, and the default
    /// message points the user at the file and the password.
    /// </summary>
    private static string MensagemDeRecusa(CertImportFalha falha) => falha switch
    {
        CertImportFalha.NaoEhIcpBrasil => "O certificado não é ICP-Brasil.",
        CertImportFalha.SemClientAuthentication => "O certificado não serve para autenticação de cliente.",
        CertImportFalha.ForaDaValidade => "O certificado está fora da validade.",
        CertImportFalha.SemChavePrivada => "O arquivo não contém a chave privada.",
        CertImportFalha.CnpjNaoIdentificado => "Não foi possível identificar o CNPJ do certificado.",
        CertImportFalha.CnpjDivergente => "O CNPJ do certificado não corresponde ao informado.",
        _ => "Não foi possível importar o certificado. Verifique o arquivo e a senha."
    };

    /// <summary>
    /// PlanoCheio is filled only for a refusal caused by the plan limit and is passed unchanged
    /// into both registration results.
    /// </summary>
    private sealed record Recusa(
        MotivoDaRecusa Motivo,
        string Mensagem,
        LimiteDePlano? PlanoCheio = null);

    // Resultado da validação do cadastro: ou a recusa, ou o id do cliente no
    // catálogo do servidor.
    private sealed record ValidacaoDoCadastro(Recusa? Recusa, long? ServidorId);
}
