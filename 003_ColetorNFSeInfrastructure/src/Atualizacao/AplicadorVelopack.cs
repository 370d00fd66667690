using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;
using Velopack;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <summary>
/// Aplica a atualização pelo <b>próprio instalador</b> (Velopack), com o pacote já verificado por
/// fora — ver o contrato em <see cref="IAplicadorDeAtualizacao"/>.
/// </summary>
public sealed class AplicadorVelopack : IAplicadorDeAtualizacao
{
    private readonly ILocalLogger _logger;

    public AplicadorVelopack(ILocalLogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task AplicarEReiniciarAsync(string caminhoDoPacote, CancellationToken ct = default)
    {
        // Rejects null, empty or whitespace paths before touching the disk or the installer.
        ArgumentException.ThrowIfNullOrWhiteSpace(caminhoDoPacote);

        // The package is checked again here because it may have been removed between verification
        // and delivery; failing now keeps the installer from ever seeing a missing file.
        if (!File.Exists(caminhoDoPacote))
        {
            throw new AtualizacaoIndisponivelException(
                "O pacote verificado não está mais no disco; a atualização não pôde ser entregue ao instalador.");
        }

        var gerenciador = Abrir(caminhoDoPacote);

        // O pacote tem que estar na pasta de pacotes do Velopack antes de chamar
        // ApplyUpdatesAndRestart; sem instalação pelo Velopack essa pasta não existe.
        var pastaDosPacotes = global::Velopack.Locators.VelopackLocator.IsCurrentSet
            ? global::Velopack.Locators.VelopackLocator.Current.PackagesDir
            : null;
        // Both conditions must hold: IsInstalled alone does not guarantee a packages folder, and
        // copying to a null folder would fail with a less useful error.
        if (!gerenciador.IsInstalled || string.IsNullOrWhiteSpace(pastaDosPacotes))
        {
            throw new AtualizacaoIndisponivelException(
                "Esta cópia do Puxa XML NFS-e Fácil não foi colocada por um instalador oficial, " +
                "então ela não pode se atualizar sozinha. Baixe a versão nova pelo instalador.");
        }

        // [File.Copy] não move NADA, ou seja: se estourar no meio, o pacote baixado e verificado
        // continua onde estava, intacto, e o [finally] do serviço de atualização cuida de apagar.
        var destino = Path.Combine(pastaDosPacotes, Path.GetFileName(caminhoDoPacote));
        File.Copy(caminhoDoPacote, destino, overwrite: true);

        // O pacote já foi verificado pelo serviço de atualização; aqui ele é só entregue.
        _logger.Info("Pacote verificado entregue ao instalador; o aplicativo vai reiniciar.");
        // This call restarts the application, so the log line above must come first and anything
        // after this call may never run.
        gerenciador.ApplyUpdatesAndRestart(
            VelopackAsset.FromNupkgNoChecksum(destino),
            restartArgs: null);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Any failure to build the UpdateManager, including a missing installation, is turned into
    /// AtualizacaoIndisponivelException so the caller only handles the update's own exception
    /// types.
    /// </summary>
    private UpdateManager Abrir(string caminhoDoPacote)
    {
        try
        {
            string? pasta = Path.GetDirectoryName(caminhoDoPacote);
            return new UpdateManager(pasta);
        }
        catch (Exception ex)
        {
            throw new AtualizacaoIndisponivelException(
                "Não foi possível falar com o instalador do Puxa XML NFS-e Fácil nesta máquina.", ex);
        }
    }
}
