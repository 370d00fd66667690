using System.Security.Cryptography;
using System.Text;
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Protege o refresh token com a DPAPI do Windows, amarrada ao usuário Windows (CurrentUser).
///
/// <para>O segredo só é legível pelo mesmo usuário: o refresh do usuário A não vale nada para B.
/// Um blob ilegível vira <c>null</c> e o login é pedido de novo.</para>
/// </summary>
public sealed class DpapiProtetorDeSegredo : IProtetorDeSegredo
{
  /// <summary>
  /// The same entropy must be passed to Unprotect; changing this text makes every blob already
  /// saved unreadable, returning null and forcing a new login.
  /// </summary>
  private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("ColetorNFSe.Licenca.v1");

  public string Proteger(string valor)
  {
    ArgumentNullException.ThrowIfNull(valor);
    byte[] plano = Encoding.UTF8.GetBytes(valor);
    // CurrentUser scope: another Windows user on the same PC cannot decrypt.
    byte[] protegido = ProtectedData.Protect(plano, Entropia, DataProtectionScope.CurrentUser);
    return Convert.ToBase64String(protegido);
  }

  public string? Revelar(string? protegido)
  {
    // Empty or null means no stored secret and is not treated as an error.
    if (string.IsNullOrEmpty(protegido))
    {
      return null;
    }

    try
    {
      byte[] cifrado = Convert.FromBase64String(protegido);
      byte[] plano = ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser);
      return Encoding.UTF8.GetString(plano);
    }
    catch (FormatException)
    {
      // Text that is not valid Base64, such as a hand-edited file, is treated like an unreadable
      // blob.
      return null;
    }
    catch (CryptographicException)
    {
      // Blob de outro usuário ou arquivo alterado: sem o segredo, o refresh é descartado e o
      // login é pedido de novo.
      return null;
    }
  }
}
