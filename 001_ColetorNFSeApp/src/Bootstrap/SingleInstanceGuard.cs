/*
 * Keeps one running instance per user session and lets a later launch ask the running one to show
 * its panel. TryAcquire derives both the mutex name and the pipe name from one user hash, so every
 * launch by the same user computes the same names. The launch that wins the mutex is primary;
 * after StartListening it accepts pipe clients one at a time and raises AtivacaoSolicitada when it
 * reads the signal line. A non-primary guard holds no mutex and is only useful for
 * SignalExistingInstance, while Dispose stops the listener and releases the mutex once.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace ColetorNFSe.App.Bootstrap;

// Mutex por sessao de usuario (Local\). Nome com os primeiros 8 bytes de SHA256(DOMINIO\USUARIO).
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// Client and server must agree on this exact line, since the server compares it ordinally.
    /// </summary>
    private const string SinalDeAtivacao = "MOSTRAR-PAINEL";

    private readonly Mutex? _mutex;
    private readonly string _nomeDoPipe;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Makes repeated Dispose calls do nothing.
    /// </summary>
    private bool _descartado;

    private SingleInstanceGuard(Mutex? mutex, bool ehPrimaria, string nomeDoPipe)
    {
        _mutex = mutex;
        _nomeDoPipe = nomeDoPipe;
        EhInstanciaPrimaria = ehPrimaria;
    }

    public bool EhInstanciaPrimaria { get; }

    public event Action? AtivacaoSolicitada;

    public static SingleInstanceGuard TryAcquire()
    {
        var hash = HashDoUsuario();
        var nomeDoMutex = $@"Local\ColetorNFSe.SingleInstance.{hash}";
        var nomeDoPipe = $"ColetorNFSe.Activation.{hash}";

        var mutex = new Mutex(initiallyOwned: false, nomeDoMutex);
        bool primeiraInstancia;
        try
        {
            // A zero timeout tests without blocking; true means this process now owns the mutex.
            primeiraInstancia = mutex.WaitOne(TimeSpan.Zero, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // Dono anterior morreu sem Dispose - na pratica so reuso apos kill abrupto de processo.
            primeiraInstancia = true;
        }

        if (!primeiraInstancia)
        {
            // The secondary drops its handle at once, keeping only the pipe name for signalling.
            mutex.Dispose();
            return new SingleInstanceGuard(null, ehPrimaria: false, nomeDoPipe);
        }

        return new SingleInstanceGuard(mutex, ehPrimaria: true, nomeDoPipe);
    }

    public void StartListening()
    {
        // A secondary has no server to run, and a non-null _cts means the loop already started.
        if (!EhInstanciaPrimaria || _cts is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => EscutarAsync(ct), ct);
    }

    // So a segunda instancia chama isto - a primaria segue normal, sem caminho extra.
    public bool SignalExistingInstance(TimeSpan? timeout = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _nomeDoPipe, PipeDirection.Out, PipeOptions.None);
            // The timeout defaults to 3 s, passed as 3000 ms; it yields false when no primary is
            // listening.
            pipe.Connect((int)(timeout ?? TimeSpan.FromSeconds(3)).TotalMilliseconds);
            using var escritor = new StreamWriter(pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true
            };
            escritor.WriteLine(SinalDeAtivacao);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private async Task EscutarAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One server instance per pass; each is disposed before the loop creates the next.
                await using var servidor = new NamedPipeServerStream(
                    _nomeDoPipe,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await servidor.WaitForConnectionAsync(ct).ConfigureAwait(false);

                using var leitor = new StreamReader(servidor, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                var sinal = await leitor.ReadLineAsync(ct).ConfigureAwait(false);
                // Null, from a client closing without writing, or any other text is ignored.
                if (string.Equals(sinal, SinalDeAtivacao, StringComparison.Ordinal))
                {
                    // Runs on a thread-pool thread, so UI handlers must marshal back themselves.
                    AtivacaoSolicitada?.Invoke();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop.
                break;
            }
            catch (IOException)
            {
                // cliente abortou a conexao no meio - segue ouvindo
            }
        }
    }

    private static string HashDoUsuario()
    {
        var identidade = $"{Environment.UserDomainName}\\{Environment.UserName}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identidade));
        // Eight bytes give 16 uppercase hex characters.
        return Convert.ToHexString(bytes.AsSpan(0, 8));
    }

    public void Dispose()
    {
        if (_descartado)
        {
            return;
        }

        _descartado = true;

        _cts?.Cancel();
        _cts?.Dispose();

        if (EhInstanciaPrimaria && _mutex is not null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException if this thread does not own the mutex.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Dispose pode rodar em thread que nao e a dona do mutex - nao e falha real.
            }

            _mutex.Dispose();
        }
    }
}
