using System.Net.Http;
using Microsoft.Extensions.Options;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>
/// <see cref="ILicenseService"/> de produção: a sessão vive no servidor e o estado dela, num
/// registro local. Sem sessão a coleta <b>para</b>.
///
/// <para>A licença é avaliada pelo <c>UltimoHeartbeatOk</c>, pela janela de graça e pelo último
/// estado de cadastro (uma conta cancelada/inadimplente nunca vale; um aparelho revogado também não).</para>
/// </summary>
public sealed class SessaoDoServidor : ILicenseService, IDisposable
{
  private static readonly string VersaoDoApp = ColetorNFSe.Infrastructure.Atualizacao.VersaoDoAssembly.Detectar();

  private readonly ServidorHttpClient _http;
  private readonly ILicencaRepository _repositorio;
  private readonly IClock _clock;
  private readonly ServidorOptions _opcoes;
  private readonly ILocalLogger _logger;
  private readonly ITelemetryService _telemetria;

  /// <summary>
  /// A forma que a última lida com o servidor deixou no disco. <c>volatile</c>: a inicialização, o
  /// login e as renovações escrevem a partir de threads distintas. Cada mudança vira outra instância
  /// inteira; o que foi lido não é alterado no lugar.
  /// </summary>
  private volatile Licenca? _licenca;

  /// <summary>
  /// Uma renovação por vez. Sem isso, duas chamadas com o access vencido mandam os dois refreshes
  /// juntos; o servidor aceita um e gira o par, o outro leva REFRESH_REUSO_DETECTADO e a sessão do
  /// dispositivo cai por uma coincidência de timing. Dentro da trava, um segundo passo decide usando
  /// o que o outro acabou de desenrolar. O heartbeat grava sob a mesma trava, para não devolver ao
  /// disco um par já girado.
  /// </summary>
  private readonly SemaphoreSlim _travaDeRefresh = new(1, 1);

  public SessaoDoServidor(
    ServidorHttpClient http,
    ILicencaRepository repositorio,
    IClock clock,
    IOptions<ColetorOptions> opcoes,
    ILocalLogger logger,
    ITelemetryService telemetria)
  {
    ArgumentNullException.ThrowIfNull(opcoes);
    _http = http;
    _repositorio = repositorio;
    _clock = clock;
    _opcoes = opcoes.Value.Servidor;
    _logger = logger;
    _telemetria = telemetria;
  }

  /// <summary>O <see cref="ServidorHttpClient"/> usado por estas chamadas.</summary>
  public ServidorHttpClient Http => _http;

  /// <summary>
  /// Carrega — criando na primeira execução — a licença que este PC guardou. Chamado uma vez na subida.
  ///
  /// <para>Não sincroniza nada: tentar falar com o servidor aqui travaria a abertura do app quando
  /// ele está fora do ar. O heartbeat traz o estado depois.</para>
  /// </summary>
  public async Task InicializarAsync(CancellationToken ct)
  {
    Licenca licenca = await _repositorio.ObterOuCriarAsync(ct).ConfigureAwait(false);
    _licenca = licenca;
  }

  public string DeviceId => _licenca?.DeviceId ?? string.Empty;

  public bool PodeOperar()
  {
    // Evaluated on every call from the device clock, so a session can go from Graca to Bloqueado
    // with no server contact at all.
    LicencaModo modo = AvaliarModo(_clock.UtcNow);
    return modo is LicencaModo.Ativo or LicencaModo.Graca;
  }

  /// <summary>
  /// O que a licença permite hoje. Função do relógio do aparelho, do <c>UltimoHeartbeatOk</c> e do
  /// último estado de cadastro — não consulta o servidor.
  /// </summary>
  public LicencaModo AvaliarModo(DateTimeOffset agoraUtc)
  {
    // Read the volatile field once into a local, so every check below sees the same instance even
    // if a renewal swaps it midway.
    Licenca? licenca = _licenca;
    if (licenca is null || !licenca.TemSessao)
    {
      return LicencaModo.Bloqueado;
    }

    // Revogação vale até o servidor dizer o contrário (num login ou num heartbeat).
    if (licenca.DeviceRevogado)
    {
      return LicencaModo.Bloqueado;
    }

    // A conta cancelada ou inadimplente bloqueia aqui também, com o estado que o último heartbeat
    // gravou no disco.
    if (licenca.Assinatura is "CANCELADA" or "INADIMPLENTE")
    {
      return LicencaModo.Bloqueado;
    }

    // A session with no heartbeat stamp is blocked, not in grace, so the window below never starts
    // from an absent value.
    if (licenca.UltimoHeartbeatOk is not { } carimbo)
    {
      return LicencaModo.Bloqueado;
    }

    // A stamp ahead of the clock gives a negative span, which falls into Ativo until the clock
    // catches up.
    TimeSpan desde = agoraUtc - carimbo;

    // Janela curta absorve um heartbeat que falhou uma vez.
    if (desde <= TimeSpan.FromSeconds(_opcoes.HeartbeatIntervaloSegundos * 2))
    {
      // With a 60-second interval, up to 120 seconds since the last heartbeat still counts as up
      // to date, so one missed beat does not drop to grace.
      return LicencaModo.Ativo;
    }

    // Past the short window, JanelaDeGracaDias counts from the same stamp; with 7 days, a stamp 3
    // days old gives Graca and one 8 days old gives Bloqueado.
    if (desde <= TimeSpan.FromDays(_opcoes.JanelaDeGracaDias))
    {
      return LicencaModo.Graca;
    }

    return LicencaModo.Bloqueado;
  }

  public async Task<ResultadoDeLogin> LoginAsync(string email, string senha, CancellationToken ct = default)
  {
    // Login may come before InicializarAsync; the stored row still supplies the DeviceId sent to
    // the server.
    Licenca licenca = _licenca ?? await _repositorio.ObterOuCriarAsync(ct).ConfigureAwait(false);

    try
    {
      // Login goes without credentials, so it never enters the renewal path and cannot trip the
      // refresh lock.
      RespostaDeLogin resposta = await _http.EnviarAsync<RespostaDeLogin>(HttpMethod.Post, "auth/login",
        new RequisicaoDeLogin(email, senha, licenca.DeviceId, NomeDaMaquina(), VersaoDoApp),
        CredenciaisDaChamada.Nenhuma, ct).ConfigureAwait(false);

      Licenca nova = licenca with
      {
        Email = resposta.Usuario.Email,
        ContaId = resposta.Conta.Id,
        CnpjEscritorio = resposta.Conta.CnpjEscritorio,
        Papel = resposta.Usuario.Papel,
        AccessToken = resposta.AccessToken,
        AccessExpiraEm = resposta.ExpiraEm,
        RefreshToken = resposta.RefreshToken,
        // O servidor recusaria um aparelho revogado: o login aceito vale como verificação.
        // Zera-se o que ficou de uma sessão anterior.
        UltimoHeartbeatOk = _clock.UtcNow,
        DeviceRevogado = false,
        Assinatura = null
      };

      // Saving before the success log means a failed write surfaces as an exception, not as a
      // login that only exists in memory.
      await AtualizarAsync(nova, ct).ConfigureAwait(false);

      _logger.Info("Login concluído; sessão ativa neste dispositivo.");
      return new ResultadoDeLogin(true, null, null);
    }
    catch (ServidorRecusouException ex)
    {
      _logger.Aviso($"Login recusado pelo servidor: {ex.Codigo}.");
      return new ResultadoDeLogin(false, MensagemDeLogin(ex.Codigo), ex.TraceId);
    }
    catch (ServidorIndisponivelException ex)
    {
      _logger.Aviso("Login não pôde ser concluído: servidor inacessível.", ex);
      return new ResultadoDeLogin(false,
        "Não foi possível falar com o servidor. Verifique a conexão e tente de novo.", null);
    }
  }

  public async Task LogoutAsync(CancellationToken ct = default)
  {
    // The token is captured before any await, so a renewal that replaces the licence during logout
    // does not change which refresh is revoked.
    string? refresh = _licenca?.RefreshToken;

    // Revoga no servidor o refresh desta sessão.
    if (refresh is { Length: > 0 })
    {
      try
      {
        // Goes through ExecutarAsync, so an expired access is renewed first; if that renewal ends
        // the session it throws SemSessaoException, which derives from neither caught type only if
        // the hierarchy says so.
        await ExecutarAsync((cred, c) => _http.EnviarSemRespostaAsync(HttpMethod.Post, "auth/logout",
          new RequisicaoComRefreshToken(refresh), cred, c), ct).ConfigureAwait(false);
      }
      catch (ServidorException ex)
      {
        // A sessão no servidor expira sozinha; o que importa é não guardar nada aqui.
        _logger.Aviso("Logout remoto falhou; a sessão local foi encerrada mesmo assim.", ex);
      }
    }

    // The local clear runs whether or not the remote call succeeded.
    await _repositorio.LimparSessaoAsync(ct).ConfigureAwait(false);
    // Relido por cima: depois de LimparSessaoAsync a linha fica vazia com o mesmo device_id. Assim
    // o estado reflete a gravação real, e o objeto anterior não fica como leitura antiga.
    Licenca limpa = await _repositorio.ObterOuCriarAsync(ct).ConfigureAwait(false);
    _licenca = limpa;
    _logger.Info("Sessão encerrada neste dispositivo.");
  }

  public async Task HeartbeatAsync(CancellationToken ct = default)
  {
    string deviceId = DeviceId;
    // A telemetria vai na carona do heartbeat, num bloco opcional. Montá-la nunca pode derrubar
    // o heartbeat.
    var telemetria = await MontarTelemetriaAsync(ct).ConfigureAwait(false);

    TelemetriaDoHeartbeat? telemetriaSai = telemetria?.Bloco;

    // Sem rede não há heartbeat: a licença decai com o carimbo.
    RespostaDeHeartbeat resposta;
    try
    {
      resposta = await BaterAsync(deviceId, telemetriaSai, ct).ConfigureAwait(false);
    }
    catch (ServidorRecusouException ex) when (telemetria is not null && ex.Codigo == "VALIDACAO")
    {
      // VALIDACAO aqui é o bloco de telemetria: a recusa engole o POST inteiro. O lote é
      // descartado e o heartbeat bate de novo já sem ele. Falha de rede ou 5xx não caem aqui.
      await _telemetria.DescartarPorRecusaAsync(telemetria, ct).ConfigureAwait(false);
      // Cleared so the confirmation below does not mark as sent a batch that was already
      // discarded.
      telemetria = null;
      resposta = await BaterAsync(deviceId, null, ct).ConfigureAwait(false);
    }

    // Só confirma o lote que o servidor aceitou.
    if (telemetria is not null)
    {
      await _telemetria.ConfirmarEnvioAsync(telemetria, ct).ConfigureAwait(false);
    }

    // Read after the network round trip, and under the refresh lock: if logout or a renewal swapped
    // the licence meanwhile, the update applies to the newest instance and keeps its tokens.
    await _travaDeRefresh.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      Licenca? licenca = _licenca;
      if (licenca is null)
      {
        return;
      }

      // Every successful heartbeat rewrites revocation and account state from the server, so it can
      // also lift a block recorded earlier.
      await AtualizarAsync(licenca with
      {
        UltimoHeartbeatOk = _clock.UtcNow,
        DeviceRevogado = resposta.DeviceRevogado,
        Assinatura = resposta.Assinatura,
        Plano = MapearPlano(resposta.Plano)
      }, ct).ConfigureAwait(false);
    }
    finally
    {
      _travaDeRefresh.Release();
    }

    if (resposta.DeviceRevogado)
    {
      _logger.Aviso("Este dispositivo foi desativado remotamente. A coleta será interrompida.");
    }
  }

  /// <summary>Uma tentativa de heartbeat, com o bloco de telemetria ou sem ele.</summary>
  private Task<RespostaDeHeartbeat> BaterAsync(string deviceId, TelemetriaDoHeartbeat? telemetria,
    CancellationToken ct)
    => ExecutarAsync((cred, c) => _http.EnviarAsync<RespostaDeHeartbeat>(HttpMethod.Post,
      $"devices/{deviceId}/heartbeat", new RequisicaoDeHeartbeat(VersaoDoApp, telemetria), cred, c), ct);

  /// <summary>Lê o lote da telemetria ignorando falha local — sem ela o heartbeat segue.</summary>
  private async Task<TelemetriaPendente?> MontarTelemetriaAsync(CancellationToken ct)
  {
    try
    {
      // Any exception from the telemetry source, including cancellation, is swallowed here and the
      // heartbeat goes on without the block.
      return await _telemetria.ObterParaEnvioAsync(ct).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      _logger.Aviso("Telemetria indisponível; o heartbeat vai sem ela.", ex);
      return null;
    }
  }

  private static PlanoDaConta? MapearPlano(PlanoDoServidor? doServidor)
    => doServidor is null
      ? null
      : new PlanoDaConta(doServidor.Nome, doServidor.LimiteDeClientes, doServidor.ClientesEmUso);

  public Task<SessaoAtual> ObterSessaoAsync(CancellationToken ct = default)
  {
    Licenca? licenca = _licenca;
    // A synchronous snapshot from one read of the field; the mode is recomputed with the current
    // clock, not taken from disk.
    return Task.FromResult(new SessaoAtual(
      licenca?.TemSessao == true,
      licenca?.Email,
      licenca?.CnpjEscritorio,
      licenca?.Papel,
      AvaliarModo(_clock.UtcNow),
      licenca?.UltimoHeartbeatOk,
      licenca?.DeviceRevogado ?? false,
      licenca?.Plano,
      licenca?.Assinatura));
  }

  /// <summary>
  /// Executa uma chamada autenticada. Renova o access antes de vencer e, se vier um 401 mesmo
  /// assim, renova uma vez e repete — que cobre relógio do aparelho fora do combinado e a
  /// janela entre a leitura da licença e a chamada.
  /// </summary>
  public async Task<T> ExecutarAsync<T>(
    Func<CredenciaisDaChamada, CancellationToken, Task<T>> chamada,
    CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(chamada);

    // A token refused for session reasons raises SemSessaoException before the call runs.
    string token = await ObterAccessTokenAsync(ct).ConfigureAwait(false);

    try
    {
      return await chamada(CredenciaisDaChamada.De(token, DeviceId), ct).ConfigureAwait(false);
    }
    catch (ServidorRecusouException ex) when (ex.Codigo == "NAO_AUTENTICADO")
    {
      // Renova sob a trava: se outra chamada já tiver trocado o par enquanto a gente ainda voltava,
      // repete com esse — não gira o refresh de novo à toa.
      string renovado = await RenovarAsync(token, ct).ConfigureAwait(false);
      // Retried only once; a second NAO_AUTENTICADO from this call propagates to the caller.
      return await chamada(CredenciaisDaChamada.De(renovado, DeviceId), ct).ConfigureAwait(false);
    }
    catch (ServidorRecusouException ex) when (ex.Codigo == "DEVICE_REVOGADO")
    {
      // Persisted before the throw, so the next AvaliarModo and ObterAccessTokenAsync already see
      // the device as revoked.
      await MarcarRevogadoAsync(ct).ConfigureAwait(false);
      throw new SemSessaoException("Este dispositivo foi desativado pelo administrador.", ex);
    }
  }

  public async Task ExecutarAsync(
    Func<CredenciaisDaChamada, CancellationToken, Task> chamada,
    CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(chamada);
    await ExecutarAsync<object?>(async (cred, c) =>
    {
      await chamada(cred, c).ConfigureAwait(false);
      return null;
    }, ct).ConfigureAwait(false);
  }

  private async Task<string> ObterAccessTokenAsync(CancellationToken ct)
  {
    Licenca licenca = _licenca ?? throw new SemSessaoException();

    if (!licenca.TemSessao)
    {
      throw new SemSessaoException();
    }

    if (licenca.DeviceRevogado)
    {
      throw new SemSessaoException("Este dispositivo foi desativado pelo administrador.");
    }

    // Renova com folga antes de vencer.
    TimeSpan folga = TimeSpan.FromSeconds(_opcoes.RenovarTokenAntesSegundos);
    // With RenovarTokenAntesSegundos at 60, a token expiring in 45 seconds is renewed now rather
    // than used.
    if (!string.IsNullOrEmpty(licenca.AccessToken)
        && licenca.AccessExpiraEm is { } expira
        && expira > _clock.UtcNow + folga)
    {
      return licenca.AccessToken!;
    }

    // Passes the token seen here so RenovarAsync can detect that another call already renewed it.
    return await RenovarAsync(licenca.AccessToken, ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Renova o par de tokens uma vez, com as chamadas paralelas enfileiradas. Se o access atual já
  /// difere de <paramref name="tokenVisto"/>, outra chamada renovou antes: só devolve o token atual,
  /// sem mandar um refresh que o servidor daria por reutilizado.
  /// </summary>
  private async Task<string> RenovarAsync(string? tokenVisto, CancellationToken ct)
  {
    // Waits with ct: cancellation while queued throws before entering and never releases a slot it
    // did not take.
    await _travaDeRefresh.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // Read again inside the lock, because the instance read outside may be stale by now.
      Licenca licenca = _licenca ?? throw new SemSessaoException();

      if (licenca.AccessToken is { Length: > 0 }
        && !string.Equals(licenca.AccessToken, tokenVisto, StringComparison.Ordinal))
      {
        // Já atualizado. Sem esta comparação, a renovação desatualizada gira o refresh e derruba a
        // sessão inteira do dispositivo, pelo reuso detectado.
        return licenca.AccessToken!;
      }

      if (string.IsNullOrEmpty(licenca.RefreshToken))
      {
        throw new SemSessaoException();
      }

      // The refresh rotates the pair: the old RefreshToken stops being valid once the server
      // accepts this request.
      RespostaDeRefresh resposta;
      try
      {
        resposta = await _http.EnviarAsync<RespostaDeRefresh>(HttpMethod.Post, "auth/refresh",
          new RequisicaoComRefreshToken(licenca.RefreshToken), CredenciaisDaChamada.Nenhuma, ct).ConfigureAwait(false);
      }
      catch (ServidorRecusouException ex) when (EhFimDeSessao(ex.Codigo))
      {
        // Refresh inválido, reusado ou aparelho revogado: a sessão acabou. Limpa e deixa pedir
        // login, em vez de repetir um pedido que só levaria outra recusa.
        await _repositorio.LimparSessaoAsync(ct).ConfigureAwait(false);

        // Relido como em LogoutAsync: o _licenca precisa refletir a gravação real, não a leitura
        // velha — é ele que define PodeOperar() e o modo da UI até o próximo login.
        Licenca limpa = await _repositorio.ObterOuCriarAsync(ct).ConfigureAwait(false);
        _licenca = limpa;

        _logger.Aviso($"Sessão encerrada pelo servidor ({ex.Codigo}); é preciso entrar de novo.");
        throw new SemSessaoException("A sessão expirou. Entre de novo.", ex);
      }
      catch (ServidorRecusouException ex) when (ex.Codigo == "RATE_LIMIT")
      {
        // Converted so callers treat it as a transient failure and the session is kept.
        throw new ServidorIndisponivelException("Servidor limitando as tentativas.", ex);
      }

      // Saved inside the lock, so the next queued call compares against the token already written.
      await AtualizarAsync(licenca with
      {
        AccessToken = resposta.AccessToken,
        AccessExpiraEm = resposta.ExpiraEm,
        RefreshToken = resposta.RefreshToken
      }, ct).ConfigureAwait(false);

      return resposta.AccessToken;
    }
    finally
    {
      _travaDeRefresh.Release();
    }
  }

  /// <summary>Códigos do refresh que encerram a sessão de vez para este dispositivo.</summary>
  private static bool EhFimDeSessao(string? codigo)
    => codigo is "REFRESH_INVALIDO"
      or "REFRESH_REUSO_DETECTADO"
      or "DEVICE_REVOGADO";

  private async Task MarcarRevogadoAsync(CancellationToken ct)
  {
    // Persistido: o bloqueio vale também offline, até um novo login.
    Licenca? licenca = _licenca;
    if (licenca is not null)
    {
      await AtualizarAsync(licenca with { DeviceRevogado = true }, ct).ConfigureAwait(false);
    }
  }

  /// <summary>Persiste e atualiza a leitura em memória na mesma operação — manter os dois divergindo deixaria um lado mentindo cedo ou tarde.</summary>
  private async Task AtualizarAsync(Licenca licenca, CancellationToken ct)
  {
    // Disk first: if saving fails, memory keeps the previous instance and the two stay in
    // agreement.
    await _repositorio.SalvarAsync(licenca, ct).ConfigureAwait(false);
    _licenca = licenca;
  }

  private static string NomeDaMaquina()
  {
    string nome = Environment.MachineName;
    // O servidor limita o nome a 150 caracteres.
    return nome.Length <= 150 ? nome : nome[..150];
  }

  private static string MensagemDeLogin(string? codigo) => codigo switch
  {
    "CREDENCIAIS_INVALIDAS" => "E-mail ou credencial não conferem.",
    "DEVICE_REVOGADO" => "Este computador foi desativado pelo administrador da conta.",
    "RATE_LIMIT" => "Muitas tentativas. Aguarde um instante e tente de novo.",
    "SEAT_LIMIT" => "A conta atingiu o limite de máquinas.",
    "VALIDACAO" => "Preencha e-mail e senha corretamente.",
    _ => "Não foi possível entrar. Tente de novo."
  };

  /// <summary>
  /// Disposing while a renewal is in progress would make its Release in the finally fail.
  /// </summary>
  public void Dispose() => _travaDeRefresh.Dispose();
}
