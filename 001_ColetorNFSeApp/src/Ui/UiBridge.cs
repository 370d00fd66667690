/*
 * Turns JSON command messages from the web UI into calls on the gateway and on the
 * operating-system services, then serializes each result into a JSON reply envelope.
 * ProcessarAsync reads the outer message and dispatches on its Tipo string. Each handler reads the
 * Carga payload again through Ler, as the type that command expects. The reply echoes the caller's
 * correlation value with an ok flag, plus either dados or erro. Handler exceptions are logged and
 * replaced by a fixed generic message, and the class keeps no state beyond its three injected
 * dependencies.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Ui;

namespace ColetorNFSe.App.Ui;

/// <summary>
/// O "armazém" local: recebe os comandos da tela (relatório §6.3), fala com o <see cref="IUiGateway"/>
/// e devolve o envelope de resposta. Não conhece WebView2 nem embebar o web/dist — só JSON (relatório §6.1).
/// </summary>
public sealed class UiBridge
{
    /// <summary>Página de planos: abre a arte do motor, independente do backend da nuvem.</summary>
    private const string PaginaDePlanos = "https://www.site-de-planos.example/precos.html";

    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase, so a payload field
    /// "clienteId" binds to ClienteId and the anonymous reply objects come out as "ok", "caminho"
    /// and "motivoGenerico".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IUiGateway _gateway;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// The gateway serves all application data and commands, while _sistema covers desktop
    /// interactions: the browser, Explorer and the file and folder dialogs.
    /// </summary>
    private readonly IServicosDoSistema _sistema;

    public UiBridge(IUiGateway gateway, ILocalLogger logger, IServicosDoSistema sistema)
    {
        _gateway = gateway;
        _logger = logger;
        _sistema = sistema;
    }

    /// <summary>
    /// Returns the serialized envelope string rather than a typed result, so the host only has to
    /// pass text in both directions.
    /// </summary>
    public async Task<string> ProcessarAsync(string mensagemJson, CancellationToken ct)
    {
        MensagemBridge? mensagem;
        // A JsonException here means the text is not valid JSON or does not fit MensagemBridge; no
        // correlation is known yet, so the error reply carries null.
        try { mensagem = JsonSerializer.Deserialize<MensagemBridge>(mensagemJson, Json); }
        catch (JsonException) { return Erro(null, "Mensagem malformada."); }

        // The literal JSON "null" deserializes to a null message, so it gets the same reply as a
        // message whose type is missing or blank.
        if (mensagem is null || string.IsNullOrWhiteSpace(mensagem.Tipo))
            return Erro(null, "Mensagem sem tipo.");

        // Payload errors surface inside the handlers, through Ler or base64 decoding, so they land
        // in the catch below and get the generic message, not "Mensagem malformada.".
        try
        {
            // Command names match exactly and are case-sensitive. DefinirPastaSaida and Logout
            // build their own envelope; every other arm is wrapped with Ok here. Scalar results
            // are wrapped in an object, so ContarNotasDoCliente answers with dados such as
            // {"qtd":3}.
            return mensagem.Tipo switch
            {
                "ObterDashboard" => Ok(mensagem.Correlacao, await _gateway.ObterDashboardAsync(ct).ConfigureAwait(false)),
                "ListarNotas" => Ok(mensagem.Correlacao, await ListarNotasAsync(mensagem, ct).ConfigureAwait(false)),
                "ListarCompetencias" => Ok(mensagem.Correlacao,
                    await _gateway.ListarCompetenciasAsync(Ler<ListarCompetenciasCarga>(mensagem).ClienteId, ct).ConfigureAwait(false)),
                "ListarEventos" => Ok(mensagem.Correlacao,
                    await _gateway.ListarEventosRecentesAsync(Ler<ListarEventosCarga>(mensagem).DesdeId, ct).ConfigureAwait(false)),
                "ImportarCertificado" => Ok(mensagem.Correlacao, await ImportarAsync(mensagem, ct).ConfigureAwait(false)),
                "ListarCertificadosDetectados" => Ok(mensagem.Correlacao,
                    await _gateway.ListarCertificadosDetectadosAsync(ct).ConfigureAwait(false)),
                "RegistrarCertificadoInstalado" => Ok(mensagem.Correlacao,
                    await RegistrarInstaladoAsync(mensagem, ct).ConfigureAwait(false)),
                "PausarCliente" => Ok(mensagem.Correlacao,
                    await _gateway.PausarClienteAsync(Ler<ComandoDeColetaCarga>(mensagem).ClienteId, ct).ConfigureAwait(false)),
                "RetomarCliente" => Ok(mensagem.Correlacao,
                    await _gateway.RetomarClienteAsync(Ler<ComandoDeColetaCarga>(mensagem).ClienteId, ct).ConfigureAwait(false)),
                "ForcarColeta" => Ok(mensagem.Correlacao,
                    await _gateway.ForcarColetaAsync(Ler<ComandoDeColetaCarga>(mensagem).ClienteId, ct).ConfigureAwait(false)),
                "RemoverCliente" => Ok(mensagem.Correlacao,
                    await _gateway.RemoverClienteAsync(Ler<ComandoDeColetaCarga>(mensagem).ClienteId, ct).ConfigureAwait(false)),
                "ContarNotasDoCliente" => Ok(mensagem.Correlacao, new { qtd = await _gateway.ContarNotasDoClienteAsync(Ler<ComandoDeColetaCarga>(mensagem).ClienteId, ct).ConfigureAwait(false) }),
                "ObterPastaSaida" => Ok(mensagem.Correlacao,
                    new { caminho = await _gateway.ObterPastaSaidaAsync(ct).ConfigureAwait(false) }),
                "DefinirPastaSaida" => await DefinirPastaAsync(mensagem, ct).ConfigureAwait(false),
                "EscolherPastaSaida" => Ok(mensagem.Correlacao, await EscolherPastaSaidaAsync(ct).ConfigureAwait(false)),
                "AbrirPastaCliente" => Ok(mensagem.Correlacao, await AbrirPastaClienteAsync(mensagem, ct).ConfigureAwait(false)),
                // Exportar para CONTADOR (relatório §6.4): zip das notas escolhidas, num destino que
                // o usuario escolhe pelo SALVAR ARQUIVO do sistema; sem destino, sem escrita.
                "ExportarNotas" => Ok(mensagem.Correlacao, await ExportarNotasAsync(mensagem, ct).ConfigureAwait(false)),
                // Login do operador (relatório §6.5).
                "ObterSessao" => Ok(mensagem.Correlacao, await _gateway.ObterSessaoAsync(ct).ConfigureAwait(false)),
                "Login" => Ok(mensagem.Correlacao, await LoginAsync(mensagem, ct).ConfigureAwait(false)),
                "Logout" => await LogoutAsync(mensagem, ct).ConfigureAwait(false),
                // Planos (relatório §7.9): abre o NAVEGADOR na pagina de precos da arte do
                // motor (estatica, independente do backend da nuvem). Nunca trava a UI.
                "AbrirPlanos" => Ok(mensagem.Correlacao, AbrirPlanos()),
                // Atualização (relatório §7.7).
                "ObterAtualizacao" => Ok(mensagem.Correlacao, await _gateway.ObterAtualizacaoAsync(ct).ConfigureAwait(false)),
                "AplicarAtualizacao" => Ok(mensagem.Correlacao, await AplicarAtualizacaoAsync(ct).ConfigureAwait(false)),
                _ => Erro(mensagem.Correlacao, "Comando desconhecido."),
            };
        }
        catch (Exception ex)
        {
            // Nada de exceção técnica vazando pra UI (relatório §9.1): mensagem genérica + log interno.
            _logger.Erro($"Falha ao processar comando '{mensagem.Tipo}' do bridge.", ex);
            // A cancelled ct also ends here, as an OperationCanceledException, and gets this same
            // generic reply with the correlation echoed so the UI can match it to the pending
            // request.
            return Erro(mensagem.Correlacao, "Não foi possível processar o comando.");
        }
    }

    /// <summary>
    /// Runs synchronously. A launch failure is caught locally and never reaches ProcessarAsync's
    /// catch, so the envelope stays ok=true and aberto=false tells the UI to show the address
    /// instead.
    /// </summary>
    private object AbrirPlanos()
    {
        try
        {
            _sistema.AbrirNoNavegador(PaginaDePlanos);
            return new { aberto = true, caminho = PaginaDePlanos };
        }
        catch (Exception ex)
        {
            _logger.Erro("Não foi possível abrir o navegador na página de planos.", ex);
            // Sem motivo técnico pra UI (relatório §9.1): fica o link pra ela copiar/abrir manualmente.
            return new { aberto = false, caminho = PaginaDePlanos };
        }
    }

    private async Task<ImportarCertificadoResultado> ImportarAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<ImportarCertificadoCarga>(mensagem);
        // The certificate bytes arrive as base64 because JSON cannot carry raw bytes. Invalid
        // base64 makes Convert throw, and that exception becomes the generic error reply.
        var comando = new ImportarCertificadoComando(
            Convert.FromBase64String(carga.PfxBase64), carga.Senha, carga.Cnpj, carga.Apelido, carga.RazaoSocial);
        return await _gateway.ImportarCertificadoAsync(comando, ct).ConfigureAwait(false);
    }

    private async Task<RegistrarCertificadoInstaladoResultado> RegistrarInstaladoAsync(
        MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<RegistrarCertificadoInstaladoCarga>(mensagem);
        return await _gateway.RegistrarClienteDeCertificadoInstaladoAsync(carga.Thumbprint, carga.Apelido, ct).ConfigureAwait(false);
    }

    private async Task<LoginResultadoUi> LoginAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<LoginCarga>(mensagem);
        return await _gateway.LoginAsync(carga.Email, carga.Senha, ct).ConfigureAwait(false);
    }

    private async Task<object> AplicarAtualizacaoAsync(CancellationToken ct)
    {
        var resultado = await _gateway.AplicarAtualizacaoAsync(ct).ConfigureAwait(false);
        // Only Ok and MotivoGenerico are copied into the reply, so other members of the gateway
        // result never reach the UI.
        return new { ok = resultado.Ok, motivoGenerico = resultado.MotivoGenerico };
    }

    private async Task<string> LogoutAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        // The fixed ok=true is returned only after the gateway call completes; if that call
        // throws, the generic error reply is sent instead.
        await _gateway.LogoutAsync(ct).ConfigureAwait(false);
        return Ok(mensagem.Correlacao, new { ok = true });
    }

    /// <summary>
    /// Returns the gateway task without awaiting it. A Ler failure is thrown synchronously, but the
    /// call sits inside ProcessarAsync's try, so it is still caught there.
    /// </summary>
    private Task<IReadOnlyList<NotaResumo>> ListarNotasAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<ListarNotasCarga>(mensagem);
        return _gateway.ListarNotasAsync(carga.ClienteId, carga.Competencia, ct);
    }

    private async Task<object> AbrirPastaClienteAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<AbrirPastaClienteCarga>(mensagem);
        var pasta = await _gateway.ObterPastaDoClienteAsync(carga.ClienteId, carga.Competencia, ct).ConfigureAwait(false);
        // The gateway resolves the folder first. If it reports failure or returns no path, its own
        // reason is passed through unchanged and Explorer is never opened.
        if (!pasta.Ok || pasta.Caminho is null) return new { ok = false, motivoGenerico = pasta.MotivoGenerico };
        try
        {
            _sistema.AbrirPastaNoExplorer(pasta.Caminho);
            return new { ok = true, motivoGenerico = (string?)null };
        }
        catch (Exception ex)
        {
            _logger.Erro("Não foi possível abrir a pasta no Explorer.", ex);
            // The exception detail goes only to the log, and the UI receives a fixed sentence in
            // motivoGenerico.
            return new { ok = false, motivoGenerico = "Não foi possível abrir a pasta neste computador." };
        }
    }

    /// <summary>Exportar notas (relatório §6.4). O destino vem do SALVAR ARQUIVO do sistema; sem
    /// destino, nada é feito.</summary>
    private async Task<object> ExportarNotasAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<ExportarNotasCarga>(mensagem);
        // The suggested file name uses the local date in the form notas-yyyy-MM-dd.zip, and the
        // user can change it in the dialog.
        var sugestao = $"notas-{DateTime.Now:yyyy-MM-dd}.zip";
        var destino = await _sistema.EscolherDestinoAsync(sugestao, "Arquivo compactado (*.zip)|*.zip", ct).ConfigureAwait(false);
        // A null destination returns ok=false with a null reason and zero counts, and the gateway
        // is not called, so nothing is written. A null reason tells this case apart from a gateway
        // failure that carries one.
        if (destino is null) return new { ok = false, caminho = (string?)null, exportadas = 0, naoEncontradas = 0, motivoGenerico = (string?)null };
        // A payload without Chaves becomes an empty array, so the gateway never receives null
        // keys.
        var res = await _gateway.ExportarNotasAsync(carga.ClienteId, carga.Chaves ?? Array.Empty<string>(), destino, ct).ConfigureAwait(false);
        return new { ok = res.Ok, caminho = res.Caminho, exportadas = res.Exportadas, naoEncontradas = res.NaoEncontradas, motivoGenerico = res.MotivoGenerico };
    }

    private async Task<string> DefinirPastaAsync(MensagemBridge mensagem, CancellationToken ct)
    {
        var carga = Ler<DefinirPastaSaidaCarga>(mensagem);
        var resultado = await _gateway.DefinirPastaSaidaAsync(carga.Caminho, ct).ConfigureAwait(false);
        // Builds the complete envelope itself. The envelope's ok is always true, while the ok
        // inside dados reports whether the gateway accepted the folder.
        return Ok(mensagem.Correlacao, new { ok = resultado.Ok, caminho = resultado.Caminho, motivoGenerico = resultado.MotivoGenerico });
    }

    private async Task<object> EscolherPastaSaidaAsync(CancellationToken ct)
    {
        // The current output folder is the picker's starting point. The chosen path is only
        // returned to the UI and not saved, because saving it takes a separate DefinirPastaSaida
        // command.
        var atual = await _gateway.ObterPastaSaidaAsync(ct).ConfigureAwait(false);
        var caminho = await _sistema.EscolherPastaAsync(atual, ct).ConfigureAwait(false);
        return new { caminho };
    }

    // ---------- envelopes ----------

    private static T Ler<T>(MensagemBridge mensagem) =>
        JsonSerializer.Deserialize<T>(mensagem.Carga, Json)
        ?? throw new JsonException($"Carga inválida para {typeof(T).Name}.");

    /// <summary>
    /// Produces a reply such as {"correlacao":"a1","ok":true,"dados":{...}}. Because dados is typed
    /// as object, the serializer writes the runtime type's properties.
    /// </summary>
    private static string Ok(string? correlacao, object dados) =>
        JsonSerializer.Serialize(new { correlacao, ok = true, dados }, Json);

    /// <summary>
    /// The erro field only ever holds the fixed strings passed in by this class, never exception
    /// text.
    /// </summary>
    private static string Erro(string? correlacao, string mensagem) =>
        JsonSerializer.Serialize(new { correlacao, ok = false, erro = mensagem }, Json);
}
