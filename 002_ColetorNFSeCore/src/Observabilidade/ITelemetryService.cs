namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// A porta de telemetria do coletor: a classe de falha (não a mensagem) é o que é acumulado;
/// a duração, de ADN e de chamada ao servidor, vai a um bucket fixo; a sanitização
/// acontece na entrada (ISensitiveDataScrubber, §12.7) — nada daqui recebe material sensível.
/// "Durante o dia", a gravação é acumuladora: um bloco por UTC day com atualização
/// por contador, para não abrir uma transação por evento no hot path da coleta.
/// </summary>
public interface ITelemetryService
{
    /// <summary>Acumula notas recebidas no bloco de hoje (nada já endossado é tocado).</summary>
    public Task RegistrarNotasColetadasAsync(int quantidade, CancellationToken ct = default);

    /// <summary>Acumula uma falha na sua classe — recusa de certificado não entra: falha de UI.</summary>
    public Task RegistrarFalhaAsync(MotivoDeFalhaColeta motivo, CancellationToken ct = default);

    /// <summary>Acumula a duração de uma chamada de rede (ADN ou servidor) em um bucket fixo.</summary>
    public Task RegistrarLatenciaAdnAsync(TimeSpan duracao, CancellationToken ct = default);

    /// <summary>Substitui o número, no bloco de hoje, de certificados detectados fora do relógio de expiração — definido pelo convívio com eles (Core.md §10: expiração é trabalho do servidor).</summary>
    public Task RegistrarCertsExpirandoAsync(int quantidade, CancellationToken ct = default);

    /// <summary>
    /// Recorta para envio o próprio coletor, enquanto há pendência: os blocos não endossados, mais
    /// o de hoje — o mais velho primeiro (drenar o backlog antes de refrescar o atual); vazio caso
    /// contrário. Com tudo confirmado o
    /// registro é manutenção local: o backlog cumulativo depois do endosso responde com vazio, e um
    /// versão da base normaliza quem, tendo enviado já depois da atualização, registrou de novo.
    /// Não grava nada na base do servidor (Core.md §1.5); depende dela.
    /// </summary>
    public Task<TelemetriaPendente> ObterParaEnvioAsync(CancellationToken ct = default);

    /// <summary>Confirma o endosso de um recorte: registra a versão e quarentena só os blocos enviados — intactos.</summary>
    public Task ConfirmarEnvioAsync(TelemetriaPendente pendente, CancellationToken ct = default);

    /// <summary>Quarentena só os blocos do recorte — o servidor recusou com base na condição do coletor (dispositivo encerrado), nunca no escopo (Core.md §12.7/§1.5).</summary>
    public Task DescartarPorRecusaAsync(TelemetriaPendente pendente, CancellationToken ct = default);
}
