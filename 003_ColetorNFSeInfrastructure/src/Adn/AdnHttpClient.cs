using System.Net;
using System.Security.Authentication;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Adn;

/// <summary>
/// IAdnClient real: mTLS por certificado, concorrência global limitada.
///
/// Este cliente NÃO aplica retentativa sozinho — entrega uma resposta OU lança uma falha tipada.
/// </summary>
public sealed class AdnHttpClient : IAdnClient, IDisposable
{
    private readonly MtlsHandlerCache _handlers;
    private readonly ILocalLogger _logger;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _limiteGlobal;

    public AdnHttpClient(MtlsHandlerCache handlers, IOptions<ColetorOptions> opcoes, ILocalLogger logger, IClock clock)
    {
        _handlers = handlers;
        _logger = logger;
        _clock = clock;
        // A configured value of zero or less is raised to 1, so calls are never blocked forever.
        var maxGlobal = Math.Max(1, opcoes.Value.Adn.MaxConcorrenciaGlobal);
        _limiteGlobal = new SemaphoreSlim(maxGlobal, maxGlobal);
    }

    /// <summary>Compat. com a interface: equivalente a <see cref="ObterDFeAsync(string, long, string?, bool, CancellationToken)"/> com <c>lote: true</c>.</summary>
    public Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string? cnpjConsulta, CancellationToken ct)
        => ObterDFeAsync(thumbprint, nsu, cnpjConsulta, true, ct);

    /// <summary>
    /// Chama <c>GET DFe/{NSU}</c> com as query params:
    /// <list type="bullet">
    /// <item><c>lote</c>: sempre enviado, <c>true</c> ou <c>false</c>.</item>
    /// <item><c>cnpjConsulta</c> (opcional): omitido quando vazio.</item>
    /// </list>
    /// </summary>
    public Task<RespostaDFe> ObterDFeAsync(string thumbprint, long nsu, string? cnpjConsulta, bool lote, CancellationToken ct)
    {
        var url = $"DFe/{nsu}?lote={(lote ? "true" : "false")}";
        if (!string.IsNullOrWhiteSpace(cnpjConsulta))
            url += $"&cnpjConsulta={Uri.EscapeDataString(cnpjConsulta)}";
        return EnviarAsync(thumbprint, url, $"DFe/{nsu}", ct);
    }

    public Task<RespostaDFe> ObterEventosAsync(string thumbprint, string chaveAcesso, CancellationToken ct)
    {
        var url = $"NFSe/{Uri.EscapeDataString(chaveAcesso)}/Eventos";
        return EnviarAsync(thumbprint, url, "NFSe/Eventos", ct);
    }

    /// <summary>
    /// HTTP 5xx e 429, timeout e falha de rede viram <see cref="AdnTransienteException"/>; falha de
    /// autenticação TLS vira <see cref="AdnCertificadoException"/>.
    /// </summary>
    private async Task<RespostaDFe> EnviarAsync(string thumbprint, string urlRelativa, string rotulo, CancellationToken ct)
    {
        // The client is obtained before waiting on the semaphore, so a certificate error throws
        // without taking a slot.
        var cliente = _handlers.ObterCliente(thumbprint);
        // The slot is taken outside the try, so the finally only releases a slot that was actually
        // acquired.
        await _limiteGlobal.WaitAsync(ct).ConfigureAwait(false);
        var inicio = _clock.UtcNow;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, urlRelativa);
            using var resp = await cliente.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);

            // 5xx and 429 are turned into transient errors before the body is read; other
            // non-success codes go on to the parser.
            if ((int)resp.StatusCode >= 500)
                throw new AdnTransienteException($"ADN respondeu HTTP {(int)resp.StatusCode} em {rotulo}.");
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new AdnTransienteException($"ADN respondeu HTTP 429 (rate-limit) em {rotulo}.");

            var corpo = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            RespostaDFe resultado;
            try
            {
                resultado = AdnRespostaParser.Analisar(corpo);
            }
            catch (AdnRespostaInvalidaException) when (!resp.IsSuccessStatusCode)
            {
                throw new AdnRespostaInvalidaException($"ADN respondeu HTTP {(int)resp.StatusCode} sem envelope reconhecível em {rotulo}.");
            }
            var ms = (_clock.UtcNow - inicio).TotalMilliseconds;
            _logger.Info($"ADN {rotulo} → {resultado.Status} ({resultado.LoteDFe.Count} DF-e, {resultado.Erros.Count} erro(s), {ms:F0}ms).");
            return resultado;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException ex)
        {
            throw new AdnTransienteException($"Timeout ao chamar o ADN em {rotulo}.", ex);
        }
        catch (HttpRequestException ex) when (EhFalhaDeCertificado(ex))
        {
            throw new AdnCertificadoException($"Falha no handshake mTLS em {rotulo}.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AdnTransienteException($"Falha de rede ao chamar o ADN em {rotulo}.", ex);
        }
        finally
        {
            // Runs on success and on every failure path, so the global limit never leaks a slot.
            _limiteGlobal.Release();
        }
    }

    // Identificação por TIPO, nunca por mensagem: procura uma AuthenticationException na cadeia
    // de InnerException.
    private static bool EhFalhaDeCertificado(Exception ex)
    {
        for (Exception? atual = ex; atual is not null; atual = atual.InnerException)
        {
            if (atual is AuthenticationException)
                return true;
        }

        return false;
    }

    public void Dispose() => _limiteGlobal.Dispose();
}
