namespace ColetorNFSe.Core.Servidor;

// Hierarquia de exceções do cliente do servidor. Traduz respostas HTTP em
// exceções tipadas; quem captura decide o que exibir baseado no .Codigo.

public class ServidorException : Exception
{
    public ServidorException() { }
    public ServidorException(string message) : base(message) { }
    public ServidorException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// A separate type from ServidorRecusouException, so callers can tell an unreachable server from a
/// refusal.
/// </summary>
public sealed class ServidorIndisponivelException : ServidorException
{
    public ServidorIndisponivelException() { }
    public ServidorIndisponivelException(string message) : base(message) { }
    public ServidorIndisponivelException(string message, Exception innerException) : base(message, innerException) { }
}

public sealed class ServidorRecusouException : ServidorException
{
    /// <summary>
    /// Constructors without a code keep ERRO_INTERNO, so ExigeLoginNovo is false for them.
    /// </summary>
    public string Codigo { get; } = "ERRO_INTERNO";

    /// <summary>
    /// These three leave Status at 0 and TraceId and LimiteDePlano null.
    /// </summary>
    public ServidorRecusouException() { }
    public ServidorRecusouException(string message) : base(message) { }
    public ServidorRecusouException(string message, Exception innerException) : base(message, innerException) { }

    public ServidorRecusouException(string message, string codigo, int status, string traceId)
        : this(message, codigo, status, traceId, null) { }

    public ServidorRecusouException(string message, string codigo, int status, string traceId, LimiteDePlano? limiteDePlano)
        : base(message)
    {
        Codigo = codigo;
        Status = status;
        TraceId = traceId;
        LimiteDePlano = limiteDePlano;
    }

    /// <summary>
    /// Set only by the five-argument constructor.
    /// </summary>
    public LimiteDePlano? LimiteDePlano { get; }

    public int Status { get; }

    public string? TraceId { get; }

    // Quando true, o cliente deve limpar a sessão local e forçar novo login.
    public bool ExigeLoginNovo => Codigo is "REFRESH_INVALIDO"
                                       or "REFRESH_REUSO_DETECTADO"
                                       or "CREDENCIAIS_INVALIDAS";
}
