namespace ColetorNFSe.Core.Persistencia;

using ColetorNFSe.Core.Certificados;

/// <summary>
/// Metadata access only. The encrypted PFX fields are written elsewhere and never pass through
/// these methods.
/// </summary>
public interface ICertificadoRepository
{
    // Upsert de metadados — NUNCA toca em pfx_enc, salt, nonce (Núcleo.md §1.3)
    Task InserirOuAtualizarAsync(CertInfo certificado, int clienteId, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no certificate has that thumbprint.
    /// </summary>
    Task<Certificado?> ObterPorThumbprintAsync(string thumbprint, CancellationToken ct = default);
    Task<IReadOnlyList<Certificado>> ListarPorClienteAsync(int clienteId, CancellationToken ct = default);

    /// <summary>
    /// Todos os certificados cadastrados, em planos organizacionais (contabilidade, clínica) ou
    /// não (Núcleo.md §2 — a detecção acha o PFX do CNPJ da instalação só do cadastro).
    /// </summary>
    Task<IReadOnlyList<Certificado>> ListarTodosAsync(CancellationToken ct = default);

    /// <summary>
    /// Records the checked status together with the time of that check, so staleness can be judged.
    /// </summary>
    Task AtualizarStatusAsync(string thumbprint, CertStatus status, DateTimeOffset ultimaVerificacao, CancellationToken ct = default);
}
