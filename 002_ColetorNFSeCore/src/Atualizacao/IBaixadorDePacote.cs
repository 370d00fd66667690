/*
 * Contract for downloading a package from a URL to a destination path, plus the embedded PEM
 * public key for updates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Atualizacao
{
    public interface IBaixadorDePacote
    {
        Task BaixarAsync(Uri url, string caminhoDestino, CancellationToken ct = default);
    }

    public static class ChavePublicaDeAtualizacao
    {
        // chave pública ecdsa P-256 em PEM
        public const string Pem = "-----BEGIN PUBLIC KEY-----\r\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDaKt4d0L2YhzfuUMzWsDnixAiCqr\r\n" +
            "3uaoGiMcKaX6fgMG/HHogKIjdNwk9DnbC8AwVtGYp0FiTLHKDG2osxOLpg==\r\n" +
            "-----END PUBLIC KEY-----";
        // chave sucessora reservada para rotação
        public const string PemSucessora = @"";
    }
}
