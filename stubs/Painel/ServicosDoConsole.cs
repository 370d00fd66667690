// Stand-in dos serviços do sistema do host do painel (WebView2/Windows, que não rodam aqui):
// pasta e link abrem pelo shell do sistema; os diálogos de salvar arquivo e de escolher pasta
// perguntam na saída de erro e tomam a próxima linha da entrada como resposta (vazia = cancelar).
using System.Diagnostics;

namespace ColetorNFSe.App.Ui;

public sealed class ServicosDoConsole(ConsoleDoPainel console) : IServicosDoSistema
{
    public void AbrirPastaNoExplorer(string caminho) => AbrirNoShell(caminho);

    public void AbrirNoNavegador(string url) => AbrirNoShell(url);

    public Task<string> EscolherDestinoAsync(string nomeSugerido, string filtro, CancellationToken ct = default) =>
        PerguntarAsync($"Salvar como ({filtro}), sugestão '{nomeSugerido}'; linha vazia cancela:", ct);

    public Task<string> EscolherPastaAsync(string pastaInicial, CancellationToken ct = default) =>
        PerguntarAsync($"Escolha a pasta (atual '{pastaInicial}'); linha vazia cancela:", ct);

    private static void AbrirNoShell(string alvo)
    {
        // Falha do shell sobe como exceção; o UiBridge a trata.
        using var _ = Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true });
    }

    private async Task<string> PerguntarAsync(string texto, CancellationToken ct)
    {
        console.Perguntar(texto);
        var resposta = await console.LerLinhaAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(resposta) ? null! : resposta.Trim();
    }
}
