/*
 * Immutable import command carrying PFX bytes, their password and optional registration fields.
 */
namespace ColetorNFSe.Core.Ui;

public sealed record ImportarCertificadoComando(
    byte[] PfxBytes,
    string Senha,
    string? Cnpj,
    string? Apelido,
    string? RazaoSocial)
{
    /// <summary>
    /// Replaces the record's generated member printing, so ToString shows *** in place of the Senha
    /// value.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("PfxBytes = ");
        // Goes through Append(object), which writes the array's type name, not its bytes.
        builder.Append(PfxBytes);
        builder.Append(", Senha = ***");
        builder.Append(", Cnpj = ");
        builder.Append(Cnpj);
        builder.Append(", Apelido = ");
        builder.Append(Apelido);
        builder.Append(", RazaoSocial = ");
        builder.Append(RazaoSocial);
        return true;
    }
}
