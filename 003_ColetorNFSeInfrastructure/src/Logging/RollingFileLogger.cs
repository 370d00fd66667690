using System.Globalization;
using System.Text;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Observabilidade;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Logging;

/// <summary>
/// Logger local mínimo, em arquivo texto rotativo por dia (<c>coletor-yyyy-MM-dd.log</c>, um
/// arquivo extra dentro do dia ao estourar o tamanho máximo, retenção pela data de modificação).
///
/// <para>Escrita serializada com um lock de exclusão mútua: poucas linhas por evento, o arquivo
/// é flushado a cada linha. Nunca lança para quem chamou: falha de disco ou permissão é
/// engolida, e o texto passa antes pelo <see cref="ISensitiveDataScrubber"/>.</para>
/// </summary>
public sealed class RollingFileLogger : ILocalLogger, IDisposable
{
    private readonly IAppPaths _paths;
    private readonly IClock _clock;
    private readonly ISensitiveDataScrubber _scrubber;
    private readonly LoggingOptions _options;
    private readonly Lock _gate = new();

    private StreamWriter? _writer;
    private DateOnly _diaDoArquivoAberto;
    private string? _arquivoAberto;
    private bool _descartado;

    public RollingFileLogger(IAppPaths paths, IClock clock, ISensitiveDataScrubber scrubber,
        IOptions<ColetorOptions> options)
    {
        _paths = paths;
        _clock = clock;
        _scrubber = scrubber;
        _options = options.Value.Logging;

        Directory.CreateDirectory(_paths.LogsDirectory);
        // Retention runs at startup before any file is open.
        AplicarRetencao();
    }

    public void Log(NivelLog nivel, string mensagem, Exception? excecao = null)
    {
        // The cheap checks run before the lock; the disposed flag is checked again under the lock
        // because Dispose may run in between.
        if (nivel < _options.NivelMinimo || _descartado)
            return;

        var agora = _clock.UtcNow;
        // The line is built outside the lock so scrubbing and formatting do not hold up other
        // writers.
        var linha = MontarLinha(agora, nivel, mensagem, excecao);

        // Callers on any thread share one writer; holding the lock across open, write and flush
        // keeps lines whole and rotation single.
        using var _ = _gate.EnterScope();
        if (_descartado)
            return;

        try
        {
            GarantirArquivoAberto(agora);
            _writer!.WriteLine(linha);
            _writer.Flush();
        }
        catch (IOException)
        {
            // Disco cheio, arquivo travado: o log local deixa de registrar este evento, nunca derruba.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private string MontarLinha(DateTimeOffset agora, NivelLog nivel, string mensagem, Exception? excecao)
    {
        var linha = new StringBuilder();
        linha.Append(agora.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        linha.Append(" [").Append(nivel.ToString().ToUpperInvariant()).Append("] ");
        linha.Append(_scrubber.Limpar(mensagem));

        if (excecao is not null)
        {
            linha.Append(" | EXCECAO: ").Append(excecao.GetType().FullName);
            linha.Append(": ").Append(_scrubber.Limpar(excecao.Message));
            if (excecao.StackTrace is { } stack)
                linha.Append(Environment.NewLine).Append(_scrubber.Limpar(stack));
        }

        return linha.ToString();
    }

    private void GarantirArquivoAberto(DateTimeOffset agora)
    {
        var dia = DateOnly.FromDateTime(agora.UtcDateTime);
        // A configured size of zero or less is treated as 1 MB; with 5 the limit is 5 * 1024 *
        // 1024 = 5242880 bytes.
        var limiteBytes = Math.Max(1, _options.TamanhoMaximoArquivoMb) * 1024L * 1024L;

        // Reopening happens on a new UTC day or once the current file reaches the limit, so a file
        // may end slightly above it by its last line.
        if (_writer is not null && dia == _diaDoArquivoAberto && _writer.BaseStream.Length < limiteBytes)
            return;

        FecharArquivo();

        var caminho = ProximoCaminhoDisponivel(dia, limiteBytes);
        // FileShare.Read lets the log be read while open, and Append keeps earlier content when
        // reopening the same day's file.
        var stream = new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        _arquivoAberto = caminho;
        _diaDoArquivoAberto = dia;

        // Retention also runs on each rotation, so a long-running process still deletes old files
        // without a restart.
        AplicarRetencao();
    }

    private string ProximoCaminhoDisponivel(DateOnly dia, long limiteBytes)
    {
        var baseNome = $"coletor-{dia:yyyy-MM-dd}";
        var caminho = Path.Combine(_paths.LogsDirectory, baseNome + ".log");
        var indice = 0;

        // Full files are skipped in order: coletor-2024-05-10.log, then -001, -002 and so on until
        // one under the limit or absent.
        while (File.Exists(caminho) && new FileInfo(caminho).Length >= limiteBytes)
        {
            indice++;
            caminho = Path.Combine(_paths.LogsDirectory, $"{baseNome}-{indice:D3}.log");
        }

        return caminho;
    }

    /// <summary>
    /// Apaga logs mais antigos que a janela de retenção pela data de modificação, exceto o
    /// arquivo aberto. Qualquer falha dessa limpeza é silenciada: reter arquivo a mais nunca
    /// justifica parar o coletor.
    /// </summary>
    private void AplicarRetencao()
    {
        // Zero or negative retention disables deletion entirely.
        if (_options.RetencaoDias <= 0)
            return;

        try
        {
            var limite = _clock.UtcNow.UtcDateTime.AddDays(-_options.RetencaoDias);
            foreach (var arquivo in Directory.EnumerateFiles(_paths.LogsDirectory, "coletor-*.log"))
            {
                // The open file is skipped so retention never tries to delete the file being
                // written.
                if (string.Equals(arquivo, _arquivoAberto, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (File.GetLastWriteTimeUtc(arquivo) < limite)
                    File.Delete(arquivo);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void FecharArquivo()
    {
        _writer?.Flush();
        _writer?.Dispose();
        _writer = null;
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_descartado)
            return;

        FecharArquivo();
        _descartado = true;
    }
}
