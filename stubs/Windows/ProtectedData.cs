// Substituto, fora do Windows, da DPAPI (System.Security.Cryptography.ProtectedData) usada pelo
// DpapiProtetorDeSegredo. Só entra no build quando o SO não é Windows; no Windows vale o pacote
// NuGet. Proteção real para o usuário atual: AES-GCM sob uma chave aleatória criada uma vez na
// pasta do perfil do usuário (legível só por ele), com a entropia amarrada como dado associado.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int TamanhoNonce = 12;
    private const int TamanhoTag = 16;

    private static readonly string ArquivoDaChave = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".coletornfse", "dpapi.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(TamanhoNonce);
        var blob = new byte[TamanhoNonce + TamanhoTag + userData.Length];
        using var aes = new AesGcm(Chave(), TamanhoTag);
        aes.Encrypt(nonce, userData, blob.AsSpan(TamanhoNonce + TamanhoTag), blob.AsSpan(TamanhoNonce, TamanhoTag), optionalEntropy);
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < TamanhoNonce + TamanhoTag)
            throw new CryptographicException("Blob protegido curto demais.");
        var plano = new byte[encryptedData.Length - TamanhoNonce - TamanhoTag];
        using var aes = new AesGcm(Chave(), TamanhoTag);
        aes.Decrypt(encryptedData.AsSpan(0, TamanhoNonce), encryptedData.AsSpan(TamanhoNonce + TamanhoTag),
            encryptedData.AsSpan(TamanhoNonce, TamanhoTag), plano, optionalEntropy);
        return plano;
    }

    private static byte[] Chave()
    {
        if (File.Exists(ArquivoDaChave))
            return File.ReadAllBytes(ArquivoDaChave);

        Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDaChave)!);
        var chave = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var arquivo = new FileStream(ArquivoDaChave, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            arquivo.Write(chave);
            return chave;
        }
        catch (IOException) when (File.Exists(ArquivoDaChave))
        {
            // Outro processo criou a chave primeiro: vale a dele.
            return File.ReadAllBytes(ArquivoDaChave);
        }
    }
}
