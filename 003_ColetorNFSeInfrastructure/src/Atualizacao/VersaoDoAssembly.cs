using System.Reflection;
using ColetorNFSe.Core.Abstractions;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <summary>Resolve a versão pelo <see cref="Assembly.GetName"/> (que devolve <c>Version?</c> — por isso o
/// fallback explícito), formatada com três componentes.</summary>
public sealed class VersaoDoAssembly : IVersaoDoApp
{
    private const string Desconhecida = "1.0.0";

    /// <summary>
    /// Computed again on each read, with no caching.
    /// </summary>
    public string Atual => Detectar();

    public static string Detectar() =>
        // GetEntryAssembly() é o executável; o fallback cobre a execução sem ponto de entrada.
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
        .GetName().Version?.ToString(3) ?? Desconhecida;
}
