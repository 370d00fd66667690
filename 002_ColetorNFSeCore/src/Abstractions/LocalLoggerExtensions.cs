/*
 * Shorthand extension methods that forward to ILocalLogger.Log with a fixed NivelLog level. Only
 * Aviso and Erro accept an optional exception; Debug and Info always log without one.
 */
using System;

namespace ColetorNFSe.Core.Abstractions;

public static class LocalLoggerExtensions
{
    public static void Debug(this ILocalLogger logger, string mensagem) => logger.Log(NivelLog.Debug, mensagem);
    public static void Info(this ILocalLogger logger, string mensagem) => logger.Log(NivelLog.Info, mensagem);
    public static void Aviso(this ILocalLogger logger, string mensagem, Exception excecao = null) =>
        logger.Log(NivelLog.Aviso, mensagem, excecao);
    public static void Erro(this ILocalLogger logger, string mensagem, Exception excecao = null) =>
        logger.Log(NivelLog.Erro, mensagem, excecao);
}
