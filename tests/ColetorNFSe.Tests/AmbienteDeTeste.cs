/*
 * Composes the real Infrastructure services for a test over a base folder, which is passed in as
 * Coletor:Paths:BaseDirectory. Caller settings go on top of that entry, and caller substitutes are
 * registered before AddColetorInfrastructure runs. Dispose releases the provider, clears the
 * SQLite pools, and deletes the folder only if it was created here.
 */
using ColetorNFSe.Infrastructure.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ColetorNFSe.Tests;

/// <summary>A composição real da Infrastructure sobre uma pasta-base temporária.</summary>
internal sealed class AmbienteDeTeste : IDisposable
{
    public AmbienteDeTeste(IDictionary<string, string?>? configuracao = null, Action<IServiceCollection>? substitutos = null, string? pasta = null)
    {
        // A folder passed in is not owned and survives Dispose, so another process can open it
        // afterwards.
        _pastaPropria = pasta is null;
        Pasta = pasta ?? Directory.CreateTempSubdirectory("coletor-teste-").FullName;
        var valores = new Dictionary<string, string?> { ["Coletor:Paths:BaseDirectory"] = Pasta };
        // Caller keys are copied last, so they can replace the base-directory entry.
        foreach (var (chave, valor) in configuracao ?? new Dictionary<string, string?>())
            valores[chave] = valor;
        var servicos = new ServiceCollection();
        substitutos?.Invoke(servicos);
        Servicos = servicos
            .AddColetorInfrastructure(new ConfigurationBuilder().AddInMemoryCollection(valores).Build())
            .BuildServiceProvider();
    }

    private readonly bool _pastaPropria;

    public string Pasta { get; }

    public ServiceProvider Servicos { get; }

    public T Get<T>() where T : notnull => Servicos.GetRequiredService<T>();

    public void Dispose()
    {
        Servicos.Dispose();
        // Clearing pooled SQLite connections releases the database files before the folder is
        // deleted; an IOException on delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_pastaPropria)
            try { Directory.Delete(Pasta, recursive: true); } catch (IOException) { }
    }
}
