using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Infrastructure.Coleta;

/// <summary>
/// Sondagem do ADN para um CNPJ: consulta a distribuição <b>sem cursor</b>, desde o
/// primeiro documento, sob o lease do próprio CNPJ, e resume a resposta em um
/// <see cref="ResultadoDaSondagem"/>. Não registra nada na coleta: o resultado só
/// sai no log e no valor devolvido.
/// </summary>
public sealed class SondadorDeNfseAdn : ISondadorDeNfse
{
    /// <summary>
    /// NSU inicial da consulta: desde o primeiro documento do CNPJ.
    /// </summary>
    private const long DoComeco = 0L;

    private readonly IAdnClient _adn;
    private readonly ILeaseClient _lease;
    private readonly ILicenseService _licenca;
    private readonly EngineOptions _opcoes;
    private readonly ILocalLogger _logger;

    public SondadorDeNfseAdn(
        IAdnClient adn,
        ILeaseClient lease,
        ILicenseService licenca,
        IOptions<ColetorOptions> opcoes,
        ILocalLogger logger)
    {
        ArgumentNullException.ThrowIfNull(opcoes);
        _adn = adn;
        _lease = lease;
        _licenca = licenca;
        _opcoes = opcoes.Value.Engine;
        _logger = logger;
    }

    /// <summary>
    /// Adquire o lease do CNPJ, consulta o ADN com um timeout derivado de <c>ct</c> e
    /// libera o lease ao fim. Toda falha vira <see cref="ResultadoDaSondagem.NaoFoiPossivelVerificar"/>;
    /// só o cancelamento pedido por <c>ct</c> se propaga.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Bound-in-the-panel")]
    public async Task<ResultadoDaSondagem> SondarAsync(
        string thumbprint,
        string cnpj,
        CancellationToken ct)
    {
        // The same device id acquires and releases, so release only ever targets this device's
        // lease.
        var deviceId = _licenca.DeviceId;
        // A referência fica fora do try: o finally tem de saber se houve dono para
        // não soltar, às cegas, um lease que outro dispositivo detém.
        var dono = false;
        try
        {
            RespostaLease status;
            try
            {
                status = await _lease
                    .RenovarOuAdquirirAsync(cnpj, deviceId, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Aviso($"Sondagem sem lease para o CNPJ {cnpj}: o servidor não respondeu.", ex);
                return ResultadoDaSondagem.NaoFoiPossivelVerificar;
            }

            // Any lease result other than acquired, including a refusal, leaves the probe
            // inconclusive without querying.
            if (status.Resultado != ResultadoLease.Concedido)
            {
                _logger.Info($"Sondagem adiada: o lease do CNPJ {cnpj} é de outro dispositivo.");
                return ResultadoDaSondagem.NaoFoiPossivelVerificar;
            }

            dono = true;

            // O timeout é derivado de ct: o cancelamento do consumidor continua valendo.
            using var limiteDeTempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // At least one second, even if the configured timeout is zero or negative.
            limiteDeTempo.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _opcoes.SondagemTimeoutSegundos)));
            try
            {
                // Starting from NSU 0 reads from the first document and never moves the collection
                // cursor.
                var resposta = await _adn
                    .ObterDFeAsync(thumbprint, DoComeco, cnpj, limiteDeTempo.Token)
                    .ConfigureAwait(false);

                var resultado = resposta.Status switch
                {
                    StatusProcessamentoDFe.DocumentosLocalizados => ResultadoDaSondagem.TemNotas,
                    StatusProcessamentoDFe.NenhumDocumentoLocalizado => ResultadoDaSondagem.SemNotas,
                    _ => ResultadoDaSondagem.NaoFoiPossivelVerificar,
                };
                _logger.Info($"Sondagem do CNPJ {cnpj}: {resultado}.");
                return resultado;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.Aviso($"Sondagem do CNPJ {cnpj} passou de {_opcoes.SondagemTimeoutSegundos}s.");
                return ResultadoDaSondagem.NaoFoiPossivelVerificar;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Aviso($"Sondagem do CNPJ {cnpj} não pôde ser concluída.", ex);
                return ResultadoDaSondagem.NaoFoiPossivelVerificar;
            }
        }
        finally
        {
            if (dono)
            {
                // Release runs even when ct is cancelled, since it uses its own token below.
                await LiberarSemFalharAsync(cnpj, deviceId).ConfigureAwait(false);
            }
        }
    }

    private async Task LiberarSemFalharAsync(string cnpj, string deviceId)
    {
        try
        {
            // CancellationToken.None lets release finish after the caller has cancelled; a failed
            // release is only logged.
            await _lease.LiberarAsync(cnpj, deviceId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Aviso($"Não foi possível liberar o lease do CNPJ {cnpj}; ele expira pelo TTL.", ex);
        }
    }
}
