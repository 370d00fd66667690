namespace ColetorNFSe.Infrastructure.Storage.Repositorios;

/// <summary>
/// Carimbos de auditoria (<c>criado_* / atualizado_*</c>, spec 6.4) aplicados pela camada de
/// persistência a todo registro criado ou alterado: usuario logado e instante UTC,
/// mantendo a rastreabilidade mesmo sem usuário de login próprio do app.
/// </summary>
internal static class Auditoria
{
    /// <summary>
    /// Usuário do sistema operacional. Em execução via CLI/Task Scheduler como SYSTEM o valor
    /// será "SYSTEM" — comportamento previsto na spec (seção 8).
    /// </summary>
    public static string UsuarioAtual => Environment.UserName;

    /// <summary>Formata um instante como ISO-8601 UTC, que é como as datas são gravadas (TEXT).</summary>
    public static string FormatarData(DateTimeOffset instante) => instante.ToString("o");
}
