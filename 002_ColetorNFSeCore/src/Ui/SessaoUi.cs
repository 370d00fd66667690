using System;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Core.Ui;

/// <summary>
/// Records compare by value, so equal session snapshots are equal. Email, CnpjEscritorio, Papel and
/// UltimoContatoOk may be null; Modo, Plano and Assinatura are declared non-null.
/// </summary>
public sealed record SessaoUi(
    bool Logado,
    string? Email,
    string? CnpjEscritorio,
    string? Papel,
    string Modo,
    DateTimeOffset? UltimoContatoOk,
    bool DeviceRevogado,
    int JanelaDeGracaDias,
    PlanoDaConta Plano,
    string Assinatura);

public sealed record AtualizacaoUi(string Versao, bool Obrigatoria);

/// <summary>
/// Resultado de <c>ExportarNotas</c>, sem expor IPastaArquivos nem a tupla do programa.
/// </summary>
public sealed record ExportarNotasResultado(bool Ok, string Caminho, int Exportadas, int NaoEncontradas, string? MotivoGenerico = null);

/// <summary>
/// Resultado de <c>DefinirPastaSaida</c>.
/// </summary>
public sealed record DefinirPastaSaidaResultado(bool Ok, string? Caminho, string? MotivoGenerico);
