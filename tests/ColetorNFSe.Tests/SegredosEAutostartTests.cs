/*
 * Checks the DPAPI secret protector: the protected text does not contain the secret, it
 * round-trips, and a copy with one bit flipped, or non-base64 input, gives null instead of an
 * exception.
 */
using ColetorNFSe.Infrastructure.Seguranca;

namespace ColetorNFSe.Tests;

public class SegredosEAutostartTests
{
    [Fact]
    public void DpapiProtetorDeSegredo_revela_o_que_protegeu_e_nao_o_adulterado()
    {
        var protetor = new DpapiProtetorDeSegredo();
        var protegido = protetor.Proteger("refresh-token-secreto");
        Assert.DoesNotContain("refresh-token-secreto", protegido);
        Assert.Equal("refresh-token-secreto", protetor.Revelar(protegido));

        var bytes = Convert.FromBase64String(protegido);
        bytes[^1] ^= 0x01;
        Assert.Null(protetor.Revelar(Convert.ToBase64String(bytes)));
        Assert.Null(protetor.Revelar("não é base64"));
    }
}
