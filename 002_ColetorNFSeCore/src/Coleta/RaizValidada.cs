using System;

namespace ColetorNFSe.Core.Coleta;

/// <summary>
/// Resultado da validação da pasta-raiz: se foi aceita, o caminho normalizado e o motivo
/// genérico de recusa.
/// </summary>
public sealed record RaizValidada(bool Ok, string Normalizada, string MotivoGenerico);

/// <summary>
/// Lançada quando a saída não está disponível.
/// </summary>
public sealed class SaidaIndisponivelException : Exception
{
    /// <summary>
    /// Keeps the underlying failure as the inner exception so its details stay available.
    /// </summary>
    public SaidaIndisponivelException(string mensagem, Exception causa) : base(mensagem, causa)
    {
    }
}
