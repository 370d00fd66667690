namespace ColetorNFSe.App.Ui;

// Servicos do sistema operacional usados pelo painel - abrir pasta/navegador, escolher destino/pasta via
// dialog nativo.
public interface IServicosDoSistema
{
    void AbrirPastaNoExplorer(string caminho);

    void AbrirNoNavegador(string url);

    // Destino para exportar. Retorna null se o usuario cancelou o dialog.
    Task<string> EscolherDestinoAsync(string nomeSugerido, string filtro, CancellationToken ct = default);

    // Pasta para backup/restauracao. Retorna null se cancelado.
    Task<string> EscolherPastaAsync(string pastaInicial, CancellationToken ct = default);
}
