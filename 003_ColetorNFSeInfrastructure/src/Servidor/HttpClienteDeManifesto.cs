using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Servidor;

namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>
/// Cliente HTTP do <see cref="IClienteDeManifesto"/>: obtém o manifesto de atualização do canal e recusa
/// manifestos incompletos.
/// </summary>
public sealed class HttpClienteDeManifesto : IClienteDeManifesto
{
    private readonly SessaoDoServidor _sessao;

    public HttpClienteDeManifesto(SessaoDoServidor sessao)
    {
        _sessao = sessao;
    }

    public async Task<ManifestoDeAtualizacao?> ObterAsync(
        string canal, string? versaoAtual, CancellationToken ct = default)
    {
        // Channel and current version are escaped, so values with '&' or spaces cannot add query
        // parameters.
        var rota = $"updates/manifest?canal={Uri.EscapeDataString(canal)}";
        // Blank current version is omitted entirely rather than sent as an empty parameter.
        if (!string.IsNullOrWhiteSpace(versaoAtual))
        {
            rota += $"&versaoAtual={Uri.EscapeDataString(versaoAtual)}";
        }

        var manifesto = await _sessao.ExecutarAsync(
            (cred, c) => _sessao.Http.EnviarOpcionalAsync<ManifestoDeAtualizacao>(
                HttpMethod.Get, rota, null, cred, c),
            ct).ConfigureAwait(false);

        // Empty response body means no update is offered for this channel; only a non-empty
        // manifest is checked for completeness.
        if (manifesto is null)
        {
            return null;
        }

        GarantirCompleto(manifesto, rota);
        return manifesto;
    }

    /// <summary>
    /// Versão, canal, URL, hash e assinatura são obrigatórios: ausência de qualquer um não é "sem atualização",
    /// é um manifesto incompleto, tratado como falha.
    /// </summary>
    private static void GarantirCompleto(ManifestoDeAtualizacao manifesto, string rota)
    {
        // Whitespace-only fields count as missing, the same as null or empty.
        if (IsBlank(manifesto.Versao) || IsBlank(manifesto.Canal) || IsBlank(manifesto.Url)
            || IsBlank(manifesto.Sha256) || IsBlank(manifesto.Assinatura))
        {
            throw new ServidorRecusouException(
                $"O manifesto de atualização veio incompleto em {rota}.");
        }
    }

    internal static bool IsBlank(string? valor) => string.IsNullOrWhiteSpace(valor);
}
