// Stand-in do host do painel (a janela WebView2 com o painel web, que não roda aqui): o console.
// Cada linha da entrada padrão é uma mensagem do bridge; a resposta sai numa linha da saída padrão.
namespace ColetorNFSe.App.Ui;

/// <summary>A entrada e a saída do painel: o laço do painel e os diálogos leem a mesma entrada.</summary>
public sealed class ConsoleDoPainel
{
    private readonly TextReader _entrada = Console.In;
    private readonly TextWriter _saida = Console.Out;

    /// <summary>Próxima linha da entrada; <c>null</c> no fim dela.</summary>
    public Task<string?> LerLinhaAsync(CancellationToken ct) =>
        Task.Run(() => _entrada.ReadLine(), CancellationToken.None).WaitAsync(ct);

    public void Responder(string linha)
    {
        _saida.WriteLine(linha);
        _saida.Flush();
    }

    /// <summary>O texto de um diálogo vai para a saída de erro, fora do canal das respostas.</summary>
    public void Perguntar(string texto) => Console.Error.WriteLine(texto);
}
