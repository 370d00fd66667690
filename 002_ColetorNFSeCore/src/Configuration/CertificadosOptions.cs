namespace ColetorNFSe.Core.Configuration;

/// <summary>
/// Parâmetros da verificação de certificados.
/// </summary>
public sealed class CertificadosOptions
{
    public int DiasAlertaExpiracao { get; init; } = 30;
    /// <summary>
    /// By default, a check runs every 24 hours and alerts 30 days before expiry.
    /// </summary>
    public int IntervaloVerificacaoHoras { get; init; } = 24;
}
