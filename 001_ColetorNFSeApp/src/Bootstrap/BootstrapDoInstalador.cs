using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.App.Bootstrap;

// Acoes executadas nos hooks do instalador.
internal static class BootstrapDoInstalador
{
    public static void AoDesinstalar()
    {
        // Nunca deixar o valor Run orfao apos a desinstalacao.
        try
        {
            // Runs with a logger that discards everything, so nothing is written anywhere during
            // uninstall.
            new AutostartRegistrar(new LoggerDeHook()).Sincronizar(habilitado: false);
        }
        catch (Exception)
        {
            // Falha tolerada: o hook de desinstalacao nao tem onde registrar o erro.
        }
    }

    // Logger que descarta as mensagens - no hook nao ha logger configurado.
    private sealed class LoggerDeHook : ILocalLogger
    {
        /// <summary>
        /// Every level, including warnings and errors, is dropped.
        /// </summary>
        public void Log(NivelLog nivel, string mensagem, Exception? excecao = null) { }
    }
}
