namespace ColetorNFSe.Core.Persistencia;

using System;

/// <summary>
/// Representa um cliente (empresa) cujo certificado A1 sera utilizado para consultar
/// os documentos fiscais na API Nacional da NFS-e.
/// </summary>
/// <param name="Id">Identificador do cliente (coincide com <see cref="ColetaEstado.ClienteId"/>).</param>
/// <param name="Cnpj">CNPJ do cliente, em formato de apenas digitos.</param>
/// <param name="RazaoSocial">Razao social.</param>
/// <param name="Apelido">Nome amigavel / nome fantasia para exibicao.</param>
/// <param name="Ativo">
/// Quando <see langword="false"/>, o cliente existe no banco mas e ignorado nao-destrutivamente
/// pelo ciclo de coleta. Os dados das tabelas internas sao preservados.
/// </param>
/// <param name="ServidorId">
/// Identificador do servidor de trabalho que detem o lease de coleta deste cliente,
/// ou <see langword="null"/> quando nenhum servidor esta associado.
/// </param>
public sealed record Cliente(
    int              Id,
    string           Cnpj,
    string           RazaoSocial,
    string           Apelido,
    bool             Ativo,
    long?            ServidorId = null);

/// <summary>Estado atual da coleta de um cliente, persistido entre execucoes.</summary>
/// <param name="ClienteId">Referencia ao cliente.</param>
/// <param name="UltNsu">
/// Ultimo NSU confirmado no ADN (cursor de paginacao). NUNCA e zerado por efeito colateral —
/// apenas substituido apos confirmacao de documentos legitimos.
/// </param>
/// <param name="Estado">Estado atual do workflow.</param>
/// <param name="ProximaConsultaEm">
/// Proxima janela liberada pelo ADN (UTC). Null = consultar imediatamente.
/// </param>
/// <param name="UltimaColetaEm">Momento da conclusao da ultima coleta completa (UTC).</param>
/// <param name="UltimoStatusProcessamento">
/// Codigo de status da ultima resposta do ADN: "DOCUMENTOS_LOCALIZADOS",
/// "NENHUM_DOCUMENTO_LOCALIZADO", "REJEICAO", etc.
/// </param>
/// <param name="TentativasErro">Contagem de falhas consecutivas (zerada em sucesso).</param>
/// <param name="LeaseExpiraEm">Fim do lease de controle de concorrencia (UTC).</param>
public sealed record ColetaEstado(
    int             ClienteId,
    long            UltNsu,
    EstadoColeta    Estado,
    DateTimeOffset? ProximaConsultaEm,
    DateTimeOffset? UltimaColetaEm,
    string?         UltimoStatusProcessamento,
    int             TentativasErro,
    DateTimeOffset? LeaseExpiraEm);
