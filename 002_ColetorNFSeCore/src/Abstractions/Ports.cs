/*
 * Declares the ports the core depends on as interfaces, so the host supplies the folder layout,
 * secret protection, app version, logging, database connections, schema migrations, the current
 * time and waiting.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Abstractions
{
    // resolve pasta do app, banco, logs e xmls
    public interface IAppPaths
    {
        string BaseDirectory { get; }
        string DatabaseFile { get; }
        string LogsDirectory { get; }
        string XmlOutputDirectory { get; }
        void EnsureCreated();
    }

    public interface IProtetorDeSegredo
    {
        string Proteger(string valor);
        string Revelar(string protegido);
    }

    public interface IVersaoDoApp
    {
        string Atual { get; }
    }

    /// <summary>
    /// The values rise with severity from Debug at 0 to Erro at 3, so comparing the numbers orders
    /// the levels.
    /// </summary>
    public enum NivelLog
    {
        Debug = 0,
        Info = 1,
        Aviso = 2,
        Erro = 3,
    }

    public interface ILocalLogger
    {
        void Log(NivelLog nivel, string mensagem, Exception excecao = null);
    }

    public interface IDbConnectionFactory
    {
        Task<DbConnection> OpenAsync(CancellationToken ct = default);
    }

    public interface IMigrationRunner
    {
        Task<int> GetCurrentVersionAsync(CancellationToken ct = default);
        Task<int> ApplyPendingAsync(CancellationToken ct = default);
    }

    public interface IClock
    {
        /// <summary>
        /// IClock and IAsyncDelay put the current time and waiting behind interfaces, so code that
        /// uses them neither reads the system clock nor sleeps on its own.
        /// </summary>
        DateTimeOffset UtcNow { get; }
    }

    public interface IAsyncDelay
    {
        Task EsperarAsync(TimeSpan intervalo, CancellationToken ct);
    }
}
