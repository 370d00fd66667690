namespace ColetorNFSe.Core.Atualizacao
{
    using System.Threading;

    /// <summary>Estado da verificação de atualização: o manifesto disponível, lido e gravado de
    /// forma segura entre threads.</summary>
    public sealed class EstadoDaAtualizacao
    {
        private ManifestoDeAtualizacao? _disponivel;

        public ManifestoDeAtualizacao? Disponivel
        {
            // Volatile read and write make a reference set by one thread visible to readers on
            // others. Concurrent setters are not coordinated, so the last write wins.
            get => Volatile.Read(ref _disponivel);
            set => Volatile.Write(ref _disponivel, value);
        }
    }
}
