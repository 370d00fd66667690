namespace ColetorNFSe.Core.Persistencia;

/// <summary>
/// Leitura/escrita da tabela chave-valor <c>configuracao</c> (Núcleo.md §1.2) — preferências
/// locais (ex. chave <c>UseLocalTime</c>, default <c>true</c>, lida pela UI para converter o
/// horário de Brasília armazenado).
/// </summary>
public interface IConfiguracaoRepository
{
    /// <summary>Valor da chave ou <c>null</c> se não existir.</summary>
    public Task<string?> ObterAsync(string chave, CancellationToken ct = default);

    /// <summary>Insere ou atualiza a chave.</summary>
    public Task DefinirAsync(string chave, string valor, CancellationToken ct = default);
}
