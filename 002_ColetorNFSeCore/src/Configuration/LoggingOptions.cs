/*
 * Log settings with defaults, fixed after initialization: minimum level, file size in megabytes
 * and retention in days.
 */
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Core.Configuration;

public sealed class LoggingOptions
{
    public NivelLog NivelMinimo { get; init; } = NivelLog.Info;
    public int TamanhoMaximoArquivoMb { get; init; } = 10;
    public int RetencaoDias { get; init; } = 30;
}
