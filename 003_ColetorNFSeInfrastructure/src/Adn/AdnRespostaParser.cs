/*
 * Turns the ADN's JSON reply into a RespostaDFe. The body is first deserialized into the internal
 * DTOs below, and their string codes are then mapped to the domain enums. An empty body, malformed
 * JSON, a literal null or an unrecognised StatusProcessamento each throw
 * AdnRespostaInvalidaException. Missing lists and strings are softened instead: they become empty
 * lists or empty strings. An unknown document type maps to Nenhum, an unknown event maps to
 * Desconhecido, and an unknown environment maps to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ColetorNFSe.Core.Adn;

namespace ColetorNFSe.Infrastructure.Adn;

/// <summary>Parser do retorno do ADN em <b>JSON</b>.</summary>
public static class AdnRespostaParser
{
    /// <summary>
    /// Case-insensitive names let "statusProcessamento" and "StatusProcessamento" bind alike.
    /// AllowReadingFromString accepts an NSU sent as "123" as well as 123.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public static RespostaDFe Analisar(string corpoJson)
    {
        // A whitespace-only body is treated the same as an empty one.
        if (string.IsNullOrWhiteSpace(corpoJson))
            throw new AdnRespostaInvalidaException("Corpo de resposta vazio do ADN.");

        LoteDistribuicaoNSUResponseDto? dto;
        // Only JsonException is wrapped, which includes a date or number that cannot be converted
        // to its DTO type.
        try { dto = JsonSerializer.Deserialize<LoteDistribuicaoNSUResponseDto>(corpoJson, Opcoes); }
        catch (JsonException ex) { throw new AdnRespostaInvalidaException("JSON inválido na resposta do ADN.", ex); }

        // The JSON literal null deserializes to null rather than throwing, so it needs its own
        // check.
        if (dto is null)
            throw new AdnRespostaInvalidaException("Resposta nula do ADN.");

        // Status is the only field whose unknown value rejects the whole reply. For example, "
        // rejeicao " is trimmed and upper-cased to REJEICAO and still maps.
        var status = MapearStatus(dto.StatusProcessamento)
            ?? throw new AdnRespostaInvalidaException($"StatusProcessamento desconhecido: '{dto.StatusProcessamento}'.");

        // A missing LoteDFe yields an empty list, so callers can read Count without a null check.
        var lote = (dto.LoteDFe ?? []).Select(MapearItem).ToList();
        var alertas = MapearMensagens(dto.Alertas);
        var erros = MapearMensagens(dto.Erros);
        var tipoAmbiente = MapearAmbiente(dto.TipoAmbiente);

        return new RespostaDFe(status, lote, alertas, erros, tipoAmbiente, dto.VersaoAplicativo, dto.DataHoraProcessamento);
    }

    /// <summary>
    /// A null ArquivoXml becomes an empty string, which DfeDecoder later rejects as "ArquivoXml
    /// vazio". An absent NSU stays at the long default, 0.
    /// </summary>
    private static DistribuicaoNSU MapearItem(DistribuicaoNSUDto d) => new(
        d.Nsu,
        d.ChaveAcesso,
        MapearTipoDocumento(d.TipoDocumento),
        MapearTipoEvento(d.TipoEvento),
        d.ArquivoXml ?? string.Empty,
        d.DataHoraGeracao);

    /// <summary>
    /// A null Codigo or Descricao becomes empty, Complemento keeps its null, and null Parametros
    /// become an empty list.
    /// </summary>
    private static IReadOnlyList<MensagemProcessamento> MapearMensagens(List<MensagemProcessamentoDto>? itens) =>
        (itens ?? []).Select(m => new MensagemProcessamento(
            m.Codigo ?? string.Empty,
            m.Descricao ?? string.Empty,
            m.Complemento,
            m.Parametros ?? [])).ToList();

    /// <summary>
    /// Null input gives null through ?., and that null falls to the discard arm.
    /// </summary>
    private static StatusProcessamentoDFe? MapearStatus(string? s) => s?.Trim().ToUpperInvariant() switch
    {
        "DOCUMENTOS_LOCALIZADOS" => StatusProcessamentoDFe.DocumentosLocalizados,
        "NENHUM_DOCUMENTO_LOCALIZADO" => StatusProcessamentoDFe.NenhumDocumentoLocalizado,
        "REJEICAO" => StatusProcessamentoDFe.Rejeicao,
        _ => null
    };

    /// <summary>
    /// A null or unrecognised type falls back to Nenhum instead of failing the reply.
    /// </summary>
    private static TipoDocumentoDFe MapearTipoDocumento(string? s) => s?.Trim().ToUpperInvariant() switch
    {
        "DPS" => TipoDocumentoDFe.Dps,
        "PEDIDO_REGISTRO_EVENTO" => TipoDocumentoDFe.PedidoRegistroEvento,
        "NFSE" => TipoDocumentoDFe.Nfse,
        "EVENTO" => TipoDocumentoDFe.Evento,
        "CNC" => TipoDocumentoDFe.Cnc,
        _ => TipoDocumentoDFe.Nenhum
    };

    private static TipoEventoDFe? MapearTipoEvento(string? s)
    {
        // A blank value means the item carries no event (null), whereas a non-blank unrecognised
        // value means Desconhecido; this keeps "absent" distinct from "unknown".
        if (string.IsNullOrWhiteSpace(s))
            return null;

        return s.Trim().ToUpperInvariant() switch
        {
            "CANCELAMENTO" => TipoEventoDFe.Cancelamento,
            "CANCELAMENTO_POR_SUBSTITUICAO" => TipoEventoDFe.CancelamentoPorSubstituicao,
            "CANCELAMENTO_POR_OFICIO" => TipoEventoDFe.CancelamentoPorOficio,
            "BLOQUEIO_POR_OFICIO" => TipoEventoDFe.BloqueioPorOficio,
            "DESBLOQUEIO_POR_OFICIO" => TipoEventoDFe.DesbloqueioPorOficio,
            "CONFIRMACAO_TACITA" => TipoEventoDFe.ConfirmacaoTacita,
            _ => TipoEventoDFe.Desconhecido
        };
    }

    // SEM valor padrão, de propósito: valor desconhecido retorna null — o chamador não pode
    // assumir produção por omissão.
    private static TipoAmbienteDFe? MapearAmbiente(string? s) => s?.Trim().ToUpperInvariant() switch
    {
        "PRODUCAO" => TipoAmbienteDFe.Producao,
        "HOMOLOGACAO" => TipoAmbienteDFe.Homologacao,
        _ => null
    };
}

/// <summary>DTO interno do JSON do ADN.</summary>
internal sealed class LoteDistribuicaoNSUResponseDto
{
    public string? StatusProcessamento { get; init; }
    public List<DistribuicaoNSUDto>? LoteDFe { get; init; }
    public List<MensagemProcessamentoDto>? Alertas { get; init; }
    public List<MensagemProcessamentoDto>? Erros { get; init; }
    public string? TipoAmbiente { get; init; }
    public string? VersaoAplicativo { get; init; }
    public DateTimeOffset? DataHoraProcessamento { get; init; }
}

/// <summary>DTO de um item do lote de distribuição.</summary>
internal sealed class DistribuicaoNSUDto
{
    /// <summary>
    /// This binds the JSON key "NSU" to Nsu; matching is still case-insensitive under Opcoes.
    /// </summary>
    [JsonPropertyName("NSU")]
    public long Nsu { get; init; }
    public string? ChaveAcesso { get; init; }
    public string? TipoDocumento { get; init; }
    public string? TipoEvento { get; init; }
    public string? ArquivoXml { get; init; }
    public DateTimeOffset? DataHoraGeracao { get; init; }
}

internal sealed class MensagemProcessamentoDto
{
    public string? Codigo { get; init; }
    public string? Descricao { get; init; }
    public string? Complemento { get; init; }
    public List<string>? Parametros { get; init; }
}
