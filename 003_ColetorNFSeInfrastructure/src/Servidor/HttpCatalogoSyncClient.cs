/*
 * Mirrors the server's client catalog into the local repository, and sends client registration and
 * removal to the server. SincronizarAsync first downloads every page through BaixarCatalogoAsync.
 * It then matches each remote entry to a local client by CNPJ and writes only entries that are new
 * or changed. Last, it deactivates local active clients whose CNPJ was not in the download. Every
 * HTTP call runs inside the shared session's ExecutarAsync, whose lambda is handed the credentials
 * and token to use.
 */
using System.Globalization;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Servidor;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Servidor;

/// <summary>
/// Fala com o servidor em nome do sync do catálogo (ICatalogoSyncClient do Core): baixa o catálogo paginado,
/// espelha no repositório local e expõe o cadastro e a remoção de clientes.
/// </summary>
public sealed class HttpCatalogoSyncClient : ICatalogoSyncClient
{
    private readonly SessaoDoServidor _sessao;
    private readonly IClienteRepository _clientes;
    private readonly ServidorOptions _opcoes;
    private readonly ILocalLogger _logger;

    public HttpCatalogoSyncClient(
        SessaoDoServidor sessao,
        IClienteRepository clientes,
        IOptions<ColetorOptions> opcoes,
        ILocalLogger logger)
    {
        ArgumentNullException.ThrowIfNull(opcoes);
        _sessao = sessao;
        _clientes = clientes;
        _opcoes = opcoes.Value.Servidor;
        _logger = logger;
    }

    public async Task<ResultadoDaSincronizacao> SincronizarAsync(CancellationToken ct = default)
    {
        var doServidor = await BaixarCatalogoAsync(ct).ConfigureAwait(false);
        var locais = await _clientes.ListarTodosAsync(ct).ConfigureAwait(false);
        // Keys match by exact ordinal CNPJ text, so a formatted and an unformatted CNPJ count as
        // different clients; a duplicate CNPJ among local clients makes ToDictionary throw.
        var porCnpjLocal = locais.ToDictionary(c => c.Cnpj, StringComparer.Ordinal);

        var criados = 0;
        var atualizados = 0;
        foreach (var remoto in doServidor)
        {
            if (porCnpjLocal.TryGetValue(remoto.Cnpj, out var local))
            {
                // Only nickname, active flag and server id are compared, so an unchanged entry
                // causes no write and does not count as updated.
                var mudou = !string.Equals(local.Apelido, remoto.Apelido, StringComparison.Ordinal)
                    || local.Ativo != remoto.Ativo
                    || local.ServidorId != remoto.Id;
                if (!mudou)
                {
                    continue;
                }
                await _clientes.SincronizarDoCatalogoAsync(remoto.Cnpj, remoto.Apelido, remoto.Ativo, remoto.Id, ct)
                    .ConfigureAwait(false);
                atualizados++;
            }
            else
            {
                // The same repository call handles both cases; here the CNPJ is unknown locally,
                // so it counts as created.
                await _clientes.SincronizarDoCatalogoAsync(remoto.Cnpj, remoto.Apelido, remoto.Ativo, remoto.Id, ct)
                    .ConfigureAwait(false);
                criados++;
            }
        }

        // Ativo localmente mas ausente do catálogo do servidor: inativa só localmente, sem tocar no servidor.
        var cnpjsRemotos = doServidor.Select(c => c.Cnpj).ToHashSet(StringComparer.Ordinal);
        var inativados = 0;
        // Uses the snapshot read before the loop, which still holds for these clients because the
        // loop never touched them. Only active ones are inactivated, so clients already inactive
        // are not counted again.
        foreach (var local in locais.Where(c => c.Ativo && !cnpjsRemotos.Contains(c.Cnpj)))
        {
            await _clientes.InativarAsync(local.Id, ct).ConfigureAwait(false);
            inativados++;
        }

        _logger.Info($"Catálogo sincronizado: {criados} criado(s), {atualizados} atualizado(s), {inativados} inativado(s).");
        return new ResultadoDaSincronizacao(criados, atualizados, inativados);
    }

    public async Task<ClienteDoCatalogo> CadastrarAsync(
        string cnpj, string? apelido, CancellationToken ct = default)
    {
        // EnviarAsync throws on an empty or null body, so the created client here is never null.
        var criado = await _sessao.ExecutarAsync(
            (cred, c) => _sessao.Http.EnviarAsync<RespostaDeCliente>(
                HttpMethod.Post, "clients", new RequisicaoDeCliente(cnpj, apelido), cred, c),
            ct).ConfigureAwait(false);
        return new ClienteDoCatalogo(criado.Id, criado.Cnpj, criado.Apelido, criado.Ativo);
    }

    public async Task<PlanoDaConta?> RemoverAsync(long servidorId, CancellationToken ct = default)
    {
        try
        {
            // EnviarOpcionalAsync turns an empty body into null, which ends up as a null plan.
            var resposta = await _sessao.ExecutarAsync(
                (cred, c) => _sessao.Http.EnviarOpcionalAsync<RespostaDaRemocaoDeCliente>(
                    HttpMethod.Delete, $"clients/{servidorId}", null, cred, c),
                ct).ConfigureAwait(false);
            var plano = resposta?.Plano;
            return plano is null ? null : new PlanoDaConta(plano.Nome, plano.LimiteDeClientes, plano.ClientesEmUso);
        }
        catch (ServidorRecusouException ex) when (ex.Codigo == CodigoErroServidor.NaoEncontrado)
        {
            // Já não existia lá: a remoção acaba sendo a mesma do pedido.
            _logger.Info($"Cliente {servidorId} já não estava no catálogo do servidor; seguindo.");
            return null;
        }
    }

    private async Task<List<RespostaDeCliente>> BaixarCatalogoAsync(CancellationToken ct)
    {
        // Keeps the page size between 1 and 200: a configured 0 becomes 1 and 500 becomes 200.
        var tamanho = Math.Clamp(_opcoes.CatalogoTamanhoDaPagina, 1, 200);
        var itens = new List<RespostaDeCliente>();
        var pagina = 0;
        while (true)
        {
            // Formats the page numbers independently of the current culture.
            var rota = string.Create(CultureInfo.InvariantCulture, $"clients?pagina={pagina}&tamanho={tamanho}");
            var resposta = await _sessao.ExecutarAsync(
                (cred, c) => _sessao.Http.EnviarAsync<PaginaDe<RespostaDeCliente>>(HttpMethod.Get, rota, null, cred, c),
                ct).ConfigureAwait(false);
            itens.AddRange(resposta.Itens);
            // Stops on a short page or once the accumulated count reaches the total. With a total
            // of 450 and size 200, pages 0 and 1 give 400 and page 2 gives 50, so it stops. With a
            // total of 400 it stops after page 1 without an extra request, and an empty page also
            // ends the loop.
            if (resposta.Itens.Count < tamanho || itens.Count >= resposta.Total)
            {
                return itens;
            }
            pagina++;
        }
    }
}
