using System;
using System.Collections.Generic;
using System.Linq;

namespace ColetorNFSe.Core.Observabilidade;

/// <summary>
/// Buckets fixos do histograma de latência dos comandos. Limites inclusivos no topo:
/// uma duração em (BUCKETS[i-1], BUCKETS[i]] vai para o bucket i; acima de 60 s, o bucket sentinela 60 s.
///
/// Decisão fixa: 25, 50, 100, 200, 400, 800, 1.600, 3.200, 6.400, 12.800, 25.600, 60.000 ms.
/// </summary>
public static class HistogramaDeLatencia
{
    /// <summary>Limites superiores (ms) dos buckets, em ordem crescente. Último bucket é o sentinela (60 s).</summary>
    public static IReadOnlyList<int> Buckets { get; } =
    [
        25, 50, 100, 200, 400, 800, 1600, 3200, 6400, 12800, 25600, 60000
    ];

    /// <summary>
    /// Retorna o limite superior (ms) do bucket da duração informada. Acima de 60 s, retorna o sentinela 60 s.
    /// Duração negativa (impossível em prática) cai no primeiro bucket.
    /// </summary>
    public static int BucketDe(TimeSpan duracao)
    {
        var ms = duracao.TotalMilliseconds;
        foreach (var limite in Buckets)
        {
            // Comparison is against fractional milliseconds, so 25.4 ms goes to the 50 bucket, not
            // the 25 one.
            if (ms <= limite) return limite;
        }
        return Buckets[^1];
    }

    /// <summary>
    /// p50 aproximado a partir das contagens por bucket: devolve o limite superior do bucket onde o
    /// percentil 50 acumulado é atingido; devolve <c>null</c> se não houver contagens positivas.
    /// </summary>
    public static int? P50Aproximado(IReadOnlyDictionary<int, long> contagensPorBucket)
    {
        if (contagensPorBucket is null || contagensPorBucket.Count == 0) return null;
        var total = contagensPorBucket.Values.Where(v => v > 0).Sum();
        if (total == 0) return null;
        // Half the total, rounded up: with 5 samples this gives 3, so the third sample decides;
        // with 4 it gives 2.
        var metade = (total + 1) / 2; // arredonda para cima
        long acumulado = 0;
        foreach (var limite in Buckets)
        {
            // Keys that are not among the fixed bucket limits are never visited here, yet their
            // counts were included in the total above.
            if (!contagensPorBucket.TryGetValue(limite, out var c) || c <= 0) continue;
            acumulado += c;
            // Example: counts {25:1, 50:1, 100:3} give total 5 and half 3; the running sum reaches
            // 5 at 100, so the median is 100 ms.
            if (acumulado >= metade) return limite;
        }
        // Reached only when positive counts sit under keys outside Buckets, so the half is never
        // met among the known limits.
        return Buckets[^1];
    }
}
