using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>
/// Cliente HTTP do servidor. Traduz corpo de erro {codigo, mensagem, traceId} em exceções de domínio e separa
/// 4xx recusado de falha-de-rede/timeout/5xx (retentável).
/// </summary>
public sealed class ServidorHttpClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly ILocalLogger _logger;

    public ServidorHttpClient(HttpClient http, ILocalLogger logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Constrói o <see cref="HttpClient"/> do servidor: base URL com barra final (senão a rota relativa perde o
    /// último segmento), JSON como padrão, timeout finito e sem redirecionamento automático.
    /// </summary>
    public static HttpClient CriarCliente(ServidorOptions opcoes)
    {
        ArgumentNullException.ThrowIfNull(opcoes);
        var baseUrl = opcoes.BaseUrl.EndsWith('/') ? opcoes.BaseUrl : opcoes.BaseUrl + "/";

        var handler = new SocketsHttpHandler
        {
            // Conexões reaproveitadas do pool: evita pagar o handshake a cada chamada.
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(opcoes.ConexaoIdleTimeoutSegundos),
            PooledConnectionLifetime = TimeSpan.FromSeconds(opcoes.ConexaoLifetimeSegundos),
            AllowAutoRedirect = false,
        };
        var http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(opcoes.TimeoutSegundos),
        };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    public async Task<T> EnviarAsync<T>(
        HttpMethod metodo, string rota, object? corpo, CredenciaisDaChamada credenciais, CancellationToken ct)
    {
        using var resposta = await DespacharAsync(metodo, rota, corpo, credenciais, ct).ConfigureAwait(false);

        var texto = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Required endpoints treat an empty body as a refusal, not as null, so callers of
        // EnviarAsync never get null.
        if (string.IsNullOrWhiteSpace(texto))
        {
            throw new ServidorRecusouException(
                $"O servidor respondeu {(int)resposta.StatusCode} sem corpo onde um era esperado ({rota}).");
        }

        try
        {
            var resultado = JsonSerializer.Deserialize<T>(texto, Json);
            // The JSON literal "null" deserializes to null and is also rejected here.
            return resultado ?? throw new ServidorRecusouException($"Corpo nulo em {rota}.");
        }
        catch (JsonException ex)
        {
            throw new ServidorRecusouException($"Resposta ilegível do servidor em {rota}.", ex);
        }
    }

    /// <summary>
    /// Como <see cref="EnviarAsync{T}"/>, mas para endpoints cuja resposta pode vir vazia. Corpo vazio sai como
    /// null.
    /// </summary>
    public async Task<T?> EnviarOpcionalAsync<T>(
        HttpMethod metodo, string rota, object? corpo, CredenciaisDaChamada credenciais, CancellationToken ct)
        where T : class
    {
        using var resposta = await DespacharAsync(metodo, rota, corpo, credenciais, ct).ConfigureAwait(false);

        var texto = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(texto, Json);
        }
        catch (JsonException ex)
        {
            throw new ServidorRecusouException($"Resposta ilegível do servidor em {rota}.", ex);
        }
    }

    /// <summary>Pedido cuja resposta não importa (o que vale é o status), ex.: liberar o lease.</summary>
    public async Task EnviarSemRespostaAsync(
        HttpMethod metodo, string rota, object? corpo, CredenciaisDaChamada credenciais, CancellationToken ct)
    {
        using var _ = await DespacharAsync(metodo, rota, corpo, credenciais, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// O ponto único do transporte: monta o pedido, anexa as credenciais da sessão e traduz a falha de rede,
    /// timeout ou status de erro em exceção do servidor.
    /// </summary>
    private async Task<HttpResponseMessage> DespacharAsync(
        HttpMethod metodo, string rota, object? corpo, CredenciaisDaChamada credenciais, CancellationToken ct)
    {
        // Disposing the request after sending is fine; the response that is returned does not
        // depend on it staying alive.
        using var requisicao = new HttpRequestMessage(metodo, rota);
        if (corpo is not null)
        {
            // The runtime type is used, so properties of the actual object are serialized, not
            // only those of the declared type object.
            requisicao.Content = JsonContent.Create(corpo, corpo.GetType(), options: Json);
        }

        // Unauthenticated calls send neither header; the device id travels only with a token.
        if (credenciais.Autenticada)
        {
            requisicao.Headers.TryAddWithoutValidation("Authorization", $"Bearer {credenciais.AccessToken}");
            requisicao.Headers.TryAddWithoutValidation("X-Device-Id", credenciais.DeviceId);
        }

        var cronometro = Stopwatch.StartNew();
        HttpResponseMessage resposta;
        try
        {
            resposta = await _http.SendAsync(requisicao, ct).ConfigureAwait(false);
        }
        // Cancelamento do chamador ≠ timeout de rede: TaskCanceled de puro cancelamento sobe intacto.
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new ServidorIndisponivelException($"Timeout ao falar com o servidor ({rota}).", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ServidorIndisponivelException($"Servidor inacessível ({rota}).", ex);
        }

        // Logged before the status check, so failed calls also record method, route, status and
        // time.
        _logger.Info($"Servidor {metodo.Method} {rota} → {(int)resposta.StatusCode} em {cronometro.ElapsedMilliseconds} ms.");

        if (!resposta.IsSuccessStatusCode)
        {
            // The response is disposed here only on failure; on success the caller owns it and
            // disposes it after reading.
            using (resposta)
            {
                throw await TraduzirFalhaAsync(resposta, rota, ct).ConfigureAwait(false);
            }
        }

        return resposta;
    }

    private static async Task<ServidorException> TraduzirFalhaAsync(
        HttpResponseMessage resposta, string rota, CancellationToken ct)
    {
        var problema = await LerProblemaAsync(resposta, ct).ConfigureAwait(false);
        // The body traceId takes precedence; the X-Request-Id header is used only when the body
        // gives none.
        var traceId = problema?.TraceId ?? CabecalhoTraceId(resposta);
        var status = (int)resposta.StatusCode;

        // 5xx = falha do servidor (retentável); 4xx = o servidor recusou.
        if (status >= 500)
        {
            return new ServidorIndisponivelException(
                $"O servidor falhou ({status}) em {rota}. traceId={traceId ?? "?"}");
        }

        // A code from the body wins over the one inferred from the status, so a 400 can still
        // carry, for example, NAO_ENCONTRADO.
        var codigo = problema?.Codigo ?? InferirCodigo(resposta.StatusCode);
        return new ServidorRecusouException(
            $"O servidor recusou {rota}: {codigo} ({status}). traceId={traceId ?? "?"}",
            codigo,
            status,
            traceId,
            LerLimiteDePlano(problema));
    }

    /// <summary>
    /// Só materializa o <see cref="LimiteDePlano"/> quando o corpo veio de fato com dados de quota: nos erros
    /// genéricos (que não citam plano) o campo fica null.
    /// </summary>
    private static LimiteDePlano? LerLimiteDePlano(ProblemaDoServidor? problema)
    {
        if (problema is null)
        {
            return null;
        }
        return problema.Plano is not null || problema.Limite is not null || problema.Consumo is not null
            ? new LimiteDePlano(problema.Plano, problema.Limite, problema.Consumo)
            : null;
    }

    /// <summary>Corpo de erro no formato do servidor; corpo vazio ou ilegível cai no status.</summary>
    private static async Task<ProblemaDoServidor?> LerProblemaAsync(
        HttpResponseMessage resposta, CancellationToken ct)
    {
        try
        {
            // Reading or parsing the body must not mask the original HTTP failure; a malformed
            // body simply yields null here.
            var texto = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(texto)
                ? null
                : JsonSerializer.Deserialize<ProblemaDoServidor>(texto, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? CabecalhoTraceId(HttpResponseMessage resposta)
    {
        return resposta.Headers.TryGetValues("X-Request-Id", out var valores)
            ? valores.FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Quando o corpo de erro do servidor não traz <c>codigo</c>, o status HTTP já carrega a taxonomia
    /// operacional de <see cref="ServidorRecusouException.Codigo"/> — sem isso, 401/403/429/404 genéricos
    /// seriam achatados em <c>VALIDACAO</c>.
    /// </summary>
    private static string InferirCodigo(System.Net.HttpStatusCode status)
    {
        return status switch
        {
            System.Net.HttpStatusCode.Unauthorized => "NAO_AUTENTICADO",
            System.Net.HttpStatusCode.Forbidden => "ACESSO_NEGADO",
            System.Net.HttpStatusCode.NotFound => "NAO_ENCONTRADO",
            System.Net.HttpStatusCode.TooManyRequests => "RATE_LIMIT",
            _ => "VALIDACAO",
        };
    }

    public void Dispose() => _http.Dispose();
}
