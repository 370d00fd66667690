using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Configuration;

/// <summary>
/// Valida, no arranque, a configuração do Coletor. Roda ANTES de qualquer HTTP: se a
/// <c>Servidor:BaseUrl</c> estiver errada, o arranque falha com mensagem clara em vez de o erro só
/// surgir no meio da primeira carga / do login.
///
/// Vive na Infrastructure porque carrega o <b>contrato do backend</b> (contrato §5) — o prefixo
/// de versão, o scheme HTTPS e a lista de canais são detalhes de rede, não regras da aplicação.
/// Mover isto para o Desktop colocaria o conhecimento do backend numa camada de UI.
/// </summary>
public sealed class ValidacaoDasOpcoesDoColetor : IValidateOptions<ColetorOptions>
{
    /// <summary>
    /// These keys are used only in the failure messages, so renaming a configuration section also
    /// means updating them here.
    /// </summary>
    private const string ChaveDaBaseUrl = "Coletor:Servidor:BaseUrl";
    private const string ChaveDoCanal = "Coletor:Atualizacao:Canal";

    /// <summary>Canais de atualização aceitos pelo contrato (§5).</summary>
    private static readonly string[] CanaisDoContrato = ["estavel", "beta"];

    public ValidateOptionsResult Validate(string? name, ColetorOptions options)
    {
        // The checks run in order, and the first failure is returned alone, so a config with
        // several problems shows one message per startup.
        ArgumentNullException.ThrowIfNull(options);

        // Canal primeiro: barato (comparação de string) e independe da rede. Um canal errado faz
        // o servidor recusar toda consulta de atualização (contrato §5) — sem isto o app
        // simplesmente deixa de se atualizar, em silêncio.
        var falhaDoCanal = ValidarCanal(options);
        if (falhaDoCanal is not null)
            return falhaDoCanal;

        var url = options.Servidor.BaseUrl;

        // TryCreate turns down null, empty and relative values, so a missing BaseUrl fails here
        // rather than further down.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return ValidateOptionsResult.Fail(
                $"{ChaveDaBaseUrl} precisa ser uma URL absoluta terminando no prefixo de versão " +
                $"(ex.: https://api.coletor.example/v1). Valor atual: '{url}'.");
        }

        // Loopback em HTTP fica: é o ambiente de integração local. HTTPS vale para TODO host
        // remoto — o bearer do Coletor e o token da sessão da Consulta viajam neste canal, e em
        // texto claro seriam capturáveis.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            return ValidateOptionsResult.Fail(
                $"{ChaveDaBaseUrl} tem de usar HTTPS para host remoto — o token da sessão viaja neste canal. " +
                $"HTTP só é aceito em loopback (ambiente de integração). Valor atual: '{url}'.");
        }

        // Only the path is checked, so a query string or fragment does not count as the version
        // prefix. Any non-empty path passes, for example "/api" or "/v1/".
        if (uri.AbsolutePath is "" or "/")
        {
            return ValidateOptionsResult.Fail(
                $"{ChaveDaBaseUrl} precisa incluir o prefixo de versão da API (ex.: .../v1) — sem ele o " +
                $"servidor responde 401 em todas as chamadas, e não 404. Valor atual: '{url}'.");
        }

        // Success is returned only after all the checks pass.
        return ValidateOptionsResult.Success;
    }

    private static ValidateOptionsResult? ValidarCanal(ColetorOptions options)
    {
        var canal = options.Atualizacao.Canal;

        // The match ignores case, so "Beta" or "ESTAVEL" pass with their casing as given. A null
        // channel matches no entry and fails, and the message then shows empty quotes.
        if (Array.Exists(
                CanaisDoContrato,
                c => string.Equals(c, canal, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return ValidateOptionsResult.Fail(
            $"{ChaveDoCanal} tem de ser 'estavel' ou 'beta' (contrato §5) — qualquer outro valor " +
            $"faz o servidor recusar toda consulta de atualização, e o app deixa de se atualizar " +
            $"em silêncio. Valor atual: '{canal}'.");
    }
}
