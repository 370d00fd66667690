/*
 * Keeps one mTLS HttpClient per certificate thumbprint, all guarded by a single lock. On a miss,
 * ObterCliente loads the certificate from the store, builds a dedicated SocketsHttpHandler and
 * client, inserts the entry, and then evicts least-recently-used entries above MaxClientsCache.
 * AdnHttpClient asks for a client on every request. Dispose sets a flag and releases every cached
 * client and certificate; after that, ObterCliente throws ObjectDisposedException.
 */
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Configuration;
using Microsoft.Extensions.Options;
using static ColetorNFSe.Infrastructure.Certificados.WindowsCertificateStore;

namespace ColetorNFSe.Infrastructure.Adn;

/// <summary>
/// Um <see cref="HttpClient"/> de mTLS por thumbprint de certificado, com eviction LRU.
/// Cada cliente tem seu próprio <c>SocketsHttpHandler</c> com <c>SslClientAuthenticationOptions</c>
/// carregando o certificado.
/// </summary>
public sealed class MtlsHandlerCache : IDisposable
{
    private readonly ICertificateStoreReader _store;
    private readonly ILocalLogger _logger;
    private readonly AdnOptions _opcoes;
    private readonly Uri _baseAddress;

    // Contador de acessos, não timestamp: define a ordem do LRU.
    private long _relogioLru;
    /// <summary>
    /// With OrdinalIgnoreCase, thumbprints that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entrada> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _trava = new();
    private bool _descartado;

    public MtlsHandlerCache(ICertificateStoreReader store, IOptions<ColetorOptions> opcoes, ILocalLogger logger)
    {
        _store = store;
        _logger = logger;
        _opcoes = opcoes.Value.Adn;
        _baseAddress = new Uri(GarantirBarraFinal(_opcoes.BaseUrl), UriKind.Absolute);
    }

    /// <summary>Quantas entradas o cache mantém hoje. Exposto para o teste de eviction.</summary>
    public int QuantidadeEmCache
    {
        get { lock (_trava) { return _cache.Count; } }
    }

    public HttpClient ObterCliente(string thumbprint)
    {
        var chave = Normalizar(thumbprint);
        // An empty normalized key is rejected before the lock is taken or the store is touched.
        if (chave.Length == 0)
            throw new AdnCertificadoException("Thumbprint vazio ou inválido.");

        lock (_trava)
        {
            // The flag is checked inside the lock so that a client cannot be created during or
            // after Dispose.
            ObjectDisposedException.ThrowIf(_descartado, this);

            if (_cache.TryGetValue(chave, out var existente))
            {
                // Each hit takes the next counter value, which makes that entry the newest for LRU
                // ordering.
                existente.UltimoAcesso = ++_relogioLru;
                return existente.Cliente;
            }

            // The store lookup runs under the lock, so concurrent first calls for different
            // thumbprints wait on each other.
            var cert = _store.Find(thumbprint)
                ?? throw new AdnCertificadoException("Certificado não encontrado no store (CurrentUser\\My).");

            HttpClient cliente;
            try
            {
                cliente = CriarCliente(cert);
            }
            catch
            {
                // If client creation throws, no entry owns the certificate yet, so it is released
                // here.
                cert.Dispose();
                throw;
            }

            // The new entry takes the highest counter value, and the limit is at least 1, so
            // eviction never removes the entry just added.
            _cache[chave] = new Entrada(cert, cliente) { UltimoAcesso = ++_relogioLru };
            EvictarSeNecessario();
            _logger.Debug($"Handler mTLS criado ({_cache.Count} em cache).");
            return cliente;
        }
    }

    private HttpClient CriarCliente(X509Certificate2 cert)
    {
        // Redirects are disabled and only TLS 1.2 and 1.3 are offered, with this entry's
        // certificate as the client certificate.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(_opcoes.ConexaoIdleTimeoutSegundos),
            PooledConnectionLifetime = TimeSpan.FromSeconds(_opcoes.ConexaoLifetimeSegundos),
            AllowAutoRedirect = false,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                ClientCertificates = [cert],
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }
        };

        // disposeHandler: true — o handler pertence a este cliente.
        var cliente = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = _baseAddress,
            Timeout = TimeSpan.FromSeconds(_opcoes.TimeoutSegundos)
        };
        cliente.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return cliente;
    }

    private void EvictarSeNecessario()
    {
        // For example, MaxClientsCache of 0 still allows 1. With a limit of 2 and entries A(1),
        // B(2) and new C(3), the count 3 exceeds 2, so A is removed.
        var limite = Math.Max(1, _opcoes.MaxClientsCache);
        while (_cache.Count > limite)
        {
            // O(n) a cada entrada: n é o número de CERTIFICADOS em cache, não de chamadas.
            var menosUsado = _cache.OrderBy(kv => kv.Value.UltimoAcesso).First();
            _cache.Remove(menosUsado.Key);
            // The entry is taken out of the dictionary before being disposed; disposing it
            // releases both its client and its certificate.
            menosUsado.Value.Dispose();
            _logger.Debug("Handler mTLS menos usado descartado (LRU).");
        }
    }

    public void Dispose()
    {
        lock (_trava)
        {
            // A repeated Dispose returns without doing anything.
            if (_descartado)
                return;

            _descartado = true;
            foreach (var entrada in _cache.Values)
                entrada.Dispose();
            _cache.Clear();
        }
    }

    private static string GarantirBarraFinal(string url) => url.EndsWith('/') ? url : url + "/";

    /// <summary>
    /// Pairs a client with the certificate its handler presents, and disposes both together.
    /// </summary>
    private sealed class Entrada : IDisposable
    {
        private readonly X509Certificate2 _cert;

        public Entrada(X509Certificate2 cert, HttpClient cliente)
        {
            _cert = cert;
            Cliente = cliente;
        }

        public HttpClient Cliente { get; }
        public long UltimoAcesso { get; set; }

        public void Dispose()
        {
            Cliente.Dispose();
            _cert.Dispose();
        }
    }
}
