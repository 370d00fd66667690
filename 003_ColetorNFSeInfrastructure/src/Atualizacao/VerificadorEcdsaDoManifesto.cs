/*
 * Checks the ECDSA signature on an update manifest. The constructor screens up to two embedded PEM
 * keys, current then successor. Blank ones are skipped, private keys are skipped and logged as a
 * security incident, unreadable ones are logged, and having none leaves updating disabled.
 * Verificar refuses with AtualizacaoRecusadaException when there is no key, a field contains a
 * line break, the signature is missing or is not Base64, or no key verifies it. The payload is a
 * domain label followed by one field per line, hashed with SHA-256; acceptance by any one key is
 * enough, which lets a successor key sign during rotation.
 */
using System.Security.Cryptography;
using System.Text;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <inheritdoc cref="IVerificadorDeAssinaturaDoManifesto"/>.
public sealed class VerificadorEcdsaDoManifesto : IVerificadorDeAssinaturaDoManifesto
{
    /// <summary>
    /// The first line of the signed payload binds every signature to this exact format; a signature
    /// over text with a different first line will not verify.
    /// </summary>
    private const string RotuloDeDominio = "coletor-nfse-update-v1";

    /// <summary>
    /// This holds at most two keys, current first, and Conferir tries them in that order.
    /// </summary>
    private readonly List<string> _chavesUsaveis = new(2);

    public VerificadorEcdsaDoManifesto(string chavePublicaPem, string chaveSucessoraPem, ILocalLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // The label only identifies the key in log messages.
        foreach (var (rotulo, pem) in new[] { ("atual", chavePublicaPem), ("sucessora", chaveSucessoraPem) })
        {
            if (string.IsNullOrWhiteSpace(pem))
                continue;

            // Chave privada embarcada não é problema de configuração — é incidente de segurança.
            if (EhChavePrivada(pem))
            {
                logger.Erro(
                    $"⚠️ INCIDENTE DE SEGURANÇA: a constante da chave pública '{rotulo}' contém uma chave PRIVADA. "
                    + "Ela foi ignorada, mas o dano já está feito se esta build saiu do seu computador: "
                    + "a chave que assina as atualizações está embarcada no executável de todo mundo. "
                    + "Considere-a comprometida e rotacione (A-44).");
                continue;
            }

            // Legivel imports the PEM into a throwaway ECDsa and keeps the PEM only if that import
            // succeeds.
            if (Legivel(pem))
                _chavesUsaveis.Add(pem);
            else
                logger.Erro(
                    $"A chave pública de atualização '{rotulo}' embarcada nesta build é ILEGÍVEL e será ignorada. "
                    + "Se ela era a sucessora de uma rotação em curso, a rotação NÃO está funcionando — "
                    + "corrija antes de aposentar a chave atual.");
        }

        // Nothing is thrown here; instead Verificar later refuses every manifest.
        if (_chavesUsaveis.Count == 0)
            logger.Aviso("Canal de atualização desligado: não há chave pública de verificação embarcada nesta build. Nenhuma atualização será aplicada.");
    }

    /// <summary>Classifica SEM abrir material de chave: <c>PemEncoding</c> identifica o rótulo
    /// &quot;X PRIVATE KEY&quot; pelo bloco delimitado, nunca importando a chave.</summary>
    private static bool EhChavePrivada(string pem)
    {
        // TryFind locates the first PEM block. A substring match catches labels such as "EC
        // PRIVATE KEY", "PRIVATE KEY" and "ENCRYPTED PRIVATE KEY".
        var cabecaEncontrada = PemEncoding.TryFind(pem.AsSpan(), out PemFields campos);
        return cabecaEncontrada && pem.AsSpan(campos.Label).Contains("PRIVATE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indica se o PEM pode ser importado como chave ECDsa.</summary>
    private static bool Legivel(string pem)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(pem.AsSpan());
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            // Only import failures count as unreadable; any other exception propagates.
            return false;
        }
    }

    public void Verificar(ManifestoDeAtualizacao manifesto)
    {
        ArgumentNullException.ThrowIfNull(manifesto);

        if (_chavesUsaveis.Count == 0)
            throw new AtualizacaoRecusadaException(
                "Esta build não tem chave pública de atualização embarcada; nenhuma atualização pode ser verificada.");

        // Line breaks are rejected before the signature is even decoded.
        GarantirCanonicalizavel(manifesto);

        if (string.IsNullOrWhiteSpace(manifesto.Assinatura))
            throw new AtualizacaoRecusadaException("O manifesto de atualização veio sem assinatura.");

        // This is the upper bound on decoded bytes. For example, 96 Base64 characters give
        // (96+3)/4*3 = 72 bytes, and padding can make tamanho smaller.
        var assinatura = new byte[(manifesto.Assinatura.Length + 3) / 4 * 3];
        if (!Convert.TryFromBase64String(manifesto.Assinatura, assinatura, out var tamanho))
            throw new AtualizacaoRecusadaException("A assinatura do manifesto de atualização não é Base64 válido.");

        // The span is trimmed to the bytes actually decoded, dropping the unused tail of the
        // buffer.
        if (!Conferir(manifesto, assinatura.AsSpan(0, tamanho)))
            throw new AtualizacaoRecusadaException(
                "A assinatura do manifesto de atualização não confere com a chave pública deste aplicativo.");
    }

    private bool Conferir(ManifestoDeAtualizacao manifesto, ReadOnlySpan<byte> assinatura)
    {
        // The payload is built once and then checked against each key.
        var payload = Encoding.UTF8.GetBytes(PayloadCanonico(manifesto));

        foreach (var pem in _chavesUsaveis)
        {
            // Assinatura em DER (RFC 3279), hash SHA-256.
            using var ecdsa = ECDsa.Create();
            // This import is expected to succeed, because the constructor kept only PEMs that
            // Legivel imported.
            ecdsa.ImportFromPem(pem.AsSpan());
            try
            {
                // The signature must be a DER SEQUENCE of r and s, not the fixed-length r||s form.
                if (ecdsa.VerifyData(payload, assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    return true;
            }
            catch (CryptographicException)
            {
                // Assinatura malformada para esta chave: cai para a próxima.
            }
        }

        // No key accepted the signature, and Verificar turns this result into a refusal.
        return false;
    }

    private static void GarantirCanonicalizavel(ManifestoDeAtualizacao manifesto)
    {
        // Obrigatoria is a bool rendered as "true" or "false", so only the four string fields can
        // carry a line break.
        if (TemQuebraDeLinha(manifesto.Versao) || TemQuebraDeLinha(manifesto.Canal) || TemQuebraDeLinha(manifesto.Url) || TemQuebraDeLinha(manifesto.Sha256))
            throw new AtualizacaoRecusadaException("O manifesto de atualização traz quebra de linha num campo; ele não é canonicalizável.");
    }

    /// <summary>
    /// This yields six lines, for example "coletor-nfse-update-v1", "versao=2.1.0", "canal=…",
    /// "url=…", "sha256=&lt;hex&gt;" and "obrigatoria=false". The hash is lower-cased so that
    /// upper-case hex signs identically.
    /// </summary>
    private static string PayloadCanonico(ManifestoDeAtualizacao m) =>
        $"{RotuloDeDominio}\nversao={m.Versao}\ncanal={m.Canal}\nurl={m.Url}\nsha256={m.Sha256.ToLowerInvariant()}\nobrigatoria={(m.Obrigatoria ? "true" : "false")}";

    // Visível para teste: CR ou LF num campo tornaria o payload canônico ambíguo.
    internal static bool TemQuebraDeLinha(string? valor) =>
        valor is not null && (valor.Contains('\n') || valor.Contains('\r'));
}
