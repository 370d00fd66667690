using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Infrastructure.Coleta;

/// <summary>
/// Grava um documento fiscal coletado na pasta de saída, na subpasta dada.
/// Compartilhado por <see cref="NotaWriter"/> (notas) e
/// <see cref="EventoWriter"/> (eventos): mesma raiz configurável, mesmo tratamento
/// de pasta de saída inacessível.
/// </summary>
public sealed class GravadorXmlSaida
{
    private readonly IAppPaths _paths;
    private readonly IConfiguracaoRepository _config;
    private readonly IEventoUiRepository _eventos;
    private readonly ILocalLogger _logger;

    public GravadorXmlSaida(
        IAppPaths paths,
        IConfiguracaoRepository config,
        IEventoUiRepository eventos,
        ILocalLogger logger)
    {
        _paths = paths;
        _config = config;
        _eventos = eventos;
        _logger = logger;
    }

    /// <summary>
    /// Grava o arquivo e devolve o caminho completo.
    /// Lança <see cref="SaidaIndisponivelException"/> se a pasta de saída falhar
    /// (típico: rede fora do ar) — após registrar um evento para aparecer na aba
    /// Diagnóstico.
    /// </summary>
    public async Task<string> GravarAsync(
        string cnpjSeguro,
        string subPasta,
        string nomeArquivo,
        byte[] xmlBytes,
        CancellationToken ct)
    {
        // The root is read again on every write, so a changed setting applies to the next
        // document.
        var raiz = await ResolverPastaSaidaAsync(ct).ConfigureAwait(false);

        try
        {
            // Path.GetFullPath normaliza o separador: a config aceita '/' (caminho
            // de rede \\SERVER/share) e o painel compara prefixo com '\'.
            var pastaCliente = Path.Combine(Path.GetFullPath(raiz), cnpjSeguro, subPasta);
            // Creating an existing folder is a no-op, so repeated writes to the same client and
            // subfolder succeed.
            Directory.CreateDirectory(pastaCliente);

            var caminho = Path.Combine(pastaCliente, nomeArquivo);
            // An existing file with the same name is overwritten, so collecting the same document
            // twice leaves one file.
            await File.WriteAllBytesAsync(caminho, xmlBytes, ct).ConfigureAwait(false);
            return caminho;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await AvisarPastaInacessivelAsync(cnpjSeguro, raiz, ex, ct).ConfigureAwait(false);
            throw new SaidaIndisponivelException(
                "Não foi possível gravar o documento fiscal na pasta de saída.", ex);
        }
    }

    private async Task<string> ResolverPastaSaidaAsync(CancellationToken ct)
    {
        try
        {
            // A blank or whitespace setting, or a failure reading it, falls back to the default
            // folder.
            var configurada = await _config.ObterAsync(ChavesConfiguracao.PastaSaida, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(configurada))
            {
                return configurada.Trim();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Aviso("Não foi possível ler a pasta de saída configurada; usando a pasta padrão.", ex);
        }

        return _paths.XmlOutputDirectory;
    }

    private async Task AvisarPastaInacessivelAsync(
        string cnpj,
        string raiz,
        Exception causa,
        CancellationToken ct)
    {
        _logger.Erro($"Não foi possível gravar o XML na pasta de saída '{raiz}'.", causa);
        // Failing to record the UI event must not hide the original write error, which is thrown
        // afterwards.
        try
        {
            await _eventos
                .RegistrarAsync(
                    "PastaSaidaInacessivel",
                    cnpj,
                    $"Não foi possível gravar os XMLs em '{raiz}'. A coleta será retomada quando a pasta voltar a ficar acessível.",
                    "Erro",
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Aviso("Não foi possível registrar o evento de pasta de saída inacessível.", ex);
        }
    }
}
