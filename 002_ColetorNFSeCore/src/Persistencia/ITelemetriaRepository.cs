namespace ColetorNFSe.Core.Persistencia;

using ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Blocos diários de telemetria: contadores e buckets incrementados
/// durante o dia, sem nada de nota/chave/CNPJ de cliente — só timestamps/duration_ms/counter_name.
/// Confirma o envio ou quarentenar o bloco após o endosso do servidor.
/// </summary>
public interface ITelemetriaRepository
{
    /// <summary>Soma <paramref name="quantidade"/> em notas_coletadas do bloco de <paramref name="data"/>, criando o bloco se preciso. Não altera nada já endossado — o consentimento não é alterado retroativamente.</summary>
    public Task AcumularNotasAsync(DateOnly data, int quantidade, CancellationToken ct = default);

    /// <summary>Soma uma falha na classe de <paramref name="motivo"/> no JSON do bloco de data — mesma regra de nunca refluir quando já endossado.</summary>
    public Task AcumularFalhaAsync(DateOnly data, MotivoDeFalhaColeta motivo, CancellationToken ct = default);

    /// <summary>Soma 1 no bucket <paramref name="bucketMs"/> das durações de ADN do bloco de data.</summary>
    public Task AcumularLatenciaAsync(DateOnly data, int bucketMs, CancellationToken ct = default);

    /// <summary>Substitui o número de certificados fora do relógio de expiração do bloco de <paramref name="data"/> — contagem, não incremento: o consentimento da versão atual informa expiração, e o coletor observa por detecção (Core.md §10).</summary>
    public Task DefinirCertsExpirandoAsync(DateOnly data, int quantidade, CancellationToken ct = default);

    /// <summary>Blocos de <paramref name="de"/> a <paramref name="ate"/> (inclusive), em ordem de data.</summary>
    public Task<IReadOnlyList<TelemetriaDoDia>> ListarAsync(DateOnly de, DateOnly ate, CancellationToken ct = default);

    /// <summary>Marca os blocos já enviados — até <paramref name="data"/> e <paramref name="versao"/> conforme o recorte — como endossados com a versão, numa mesma transação: confirmar o envio e quarentenar têm que andar juntos.</summary>
    public Task ConfirmarEnvioAsync(DateOnly data, long versao, CancellationToken ct = default);

    /// <summary>Marca os blocos (até <paramref name="data"/>, inclusive) como quarentenados — recusa do servidor com a base na condição do coletor (Core.md §12.7/§1.5). A base segue abrindo para o resto.</summary>
    public Task QuarentenarAsync(DateOnly data, CancellationToken ct = default);

    /// <summary>Remove os blocos com data anterior a <paramref name="limite"/> — revisão é por versão; depois dela a coleta local dos blocos retidos não tem onde ir, então são descartados localmente (Core.md §12.7).</summary>
    public Task PurgarAnterioresAsync(DateOnly limite, CancellationToken ct = default);
}
