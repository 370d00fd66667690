namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Chaves conhecidas de configuração local (Núcleo.md §1.2). A pasta de saída fica no banco —
/// assim como o resto da configuração — e vai junto em backup e migração: as notas XML gravadas
/// do lado do cliente param de ser legíveis se a origem some, então a pasta é conhecimento do
/// coletor, não um ajuste por máquina (e "saída indisponível" segue cenário coberto no Lotes.md §7).
/// </summary>
public static class ChavesConfiguracao
{
    /// <summary>
    /// This string is the stored key in the configuracao table. Changing it would leave the saved
    /// output folder unreadable after backup or migration.
    /// </summary>
    public const string PastaSaida = "XmlOutputDirectory";
}
