/*
 * Acquires, renews and releases the exclusive lease of one CNPJ on the server through the shared
 * session. Acquisition sends the device id with the configured TTL and maps the text result to
 * granted or denied. Release logs server errors instead of raising them and relies on the TTL.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Servidor;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>Lease do lote exclusivo de um CNPJ na nuvem.</summary>
public sealed class HttpLeaseClient : ILeaseClient
{
    private readonly SessaoDoServidor _sessao;
    private readonly EngineOptions _opcoes;
    private readonly ILocalLogger _logger;

    public HttpLeaseClient(SessaoDoServidor sessao, IOptions<ColetorOptions> opcoes, ILocalLogger logger)
    {
        ArgumentNullException.ThrowIfNull(opcoes);
        _sessao = sessao;
        _opcoes = opcoes.Value.Engine;
        _logger = logger;
    }

    public async Task<RespostaLease> RenovarOuAdquirirAsync(
        string cnpj, string deviceId, CancellationToken ct)
    {
        // The same acquire call serves both to renew a lease this device holds and to take a new
        // one.
        var resposta = await _sessao.ExecutarAsync(
            (cred, c) => _sessao.Http.EnviarAsync<RespostaDeLeaseHttp>(
                HttpMethod.Post,
                $"leases/{cnpj}/acquire",
                new RequisicaoDeAquisicaoDeLease(deviceId, _opcoes.LeaseTtlSegundos),
                cred,
                c),
            ct).ConfigureAwait(false);

        // Only "CONCEDIDO", ignoring case, grants the lease; any other value, including null,
        // counts as denied, and values other than "NEGADO" also log a warning.
        var negado = !string.Equals(resposta.Resultado, "CONCEDIDO", StringComparison.OrdinalIgnoreCase);
        if (negado && !string.Equals(resposta.Resultado, "NEGADO", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Aviso(
                $"Lease com resultado desconhecido ('{resposta.Resultado}'); tratando como negado.");
        }

        // The owning device id is passed on only when denied, so a granted answer never carries
        // one.
        return new RespostaLease(
            negado ? ResultadoLease.Negado : ResultadoLease.Concedido,
            resposta.ExpiraEm,
            negado ? resposta.DeviceIdDono : null);
    }

    public async Task LiberarAsync(string cnpj, string deviceId, CancellationToken ct)
    {
        try
        {
            // Only ServidorException is caught; any other exception still reaches the caller.
            await _sessao.ExecutarAsync(
                (cred, c) => _sessao.Http.EnviarSemRespostaAsync(
                    HttpMethod.Post,
                    $"leases/{cnpj}/release",
                    new RequisicaoDeLiberacaoDeLease(deviceId),
                    cred,
                    c),
                ct).ConfigureAwait(false);
        }
        catch (ServidorException ex)
        {
            // Best-effort: se a liberação falhar, o lease expira sozinho pelo TTL.
            _logger.Aviso("Não foi possível liberar o lease do CNPJ; ele expira sozinho pelo TTL.", ex);
        }
    }
}
