// Stand-in do host do painel (a janela WebView2 com o painel web, que não roda aqui): o console.
// Cada linha da entrada padrão vai ao UiBridge; o fim da entrada encerra o programa.
using Microsoft.Extensions.Hosting;

namespace ColetorNFSe.App.Ui;

public sealed class PainelDoConsole(UiBridge bridge, ConsoleDoPainel console, IHostApplicationLifetime vida) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (await console.LerLinhaAsync(stoppingToken).ConfigureAwait(false) is { } linha)
        {
            if (string.IsNullOrWhiteSpace(linha))
                continue;
            console.Responder(await bridge.ProcessarAsync(linha, stoppingToken).ConfigureAwait(false));
        }

        vida.StopApplication();
    }
}
