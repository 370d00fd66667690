using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <summary>
/// Baixa o pacote de atualização por HTTPS, em <b>stream</b>, escrevendo direto no arquivo — sem
/// segurar o pacote inteiro em memória.
/// </summary>
public sealed class BaixadorHttpDePacote : IBaixadorDePacote, IDisposable
{
    private readonly HttpClient _http;
    private readonly ILocalLogger _logger;

    public BaixadorHttpDePacote(HttpClient http, ILocalLogger logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// O cliente dedicado para a instância compartilhada do DI (singleton).
    ///
    /// Conexões ociosas são descartadas em 2 min e toda conexão é renovada em 5 min;
    /// <c>AllowAutoRedirect = false</c> trata qualquer redirecionamento como falha.
    /// </summary>
    public static HttpClient CriarCliente()
    {
        // One handler per client; disposeHandler true ties the handler's lifetime to this
        // HttpClient, which Dispose releases.
        var http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(120),
            PooledConnectionLifetime = TimeSpan.FromSeconds(300),
            AllowAutoRedirect = false,
        }, disposeHandler: true)
        {
            // Pacote inteiro (centenas de MB) — timeout próprio, folgado de propósito.
            Timeout = TimeSpan.FromMinutes(10),
        };

        return http;
    }

    /// <inheritdoc />
    public async Task BaixarAsync(Uri url, string caminhoDestino, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(caminhoDestino);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
            // stream below instead of being buffered in full.
            using var resposta = await _http
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!resposta.IsSuccessStatusCode)
            {
                throw new AtualizacaoIndisponivelException(
                    $"O pacote de atualização não pôde ser baixado ({(int)resposta.StatusCode}).");
            }

            await using var origem = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // File.Create truncates any existing file at the destination, so a leftover from an
            // earlier attempt is overwritten rather than appended to.
            await using var arquivo = File.Create(caminhoDestino);
            await origem.CopyToAsync(arquivo, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not AtualizacaoIndisponivelException
                                   && ex is not OperationCanceledException)
        {
            // Network, timeout and disk errors become AtualizacaoIndisponivelException after the
            // partial file is removed; cancellation passes through untouched and leaves the file
            // for the caller's cleanup.
            Descartar(caminhoDestino);
            throw new AtualizacaoIndisponivelException("Falha ao baixar o pacote de atualização.", ex);
        }
        catch (AtualizacaoIndisponivelException)
        {
            // Resposta sem sucesso: nada do que estiver no destino deve ficar para trás.
            Descartar(caminhoDestino);
            throw;
        }
    }

    private void Descartar(string caminho)
    {
        try
        {
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }
        catch (Exception limpeza) when (limpeza is IOException or UnauthorizedAccessException)
        {
            // Não bloqueia a atualização: o arquivo é recomeçado a cada download.
            _logger.Aviso("Não foi possível apagar o download incompleto do pacote de atualização.", limpeza);
        }
    }

    public void Dispose() => _http.Dispose();
}
