// Stand-in do servidor da plataforma (que não se tem aqui), em loopback HTTP, escrito a partir dos
// chamadores do coletor (ServidorHttpClient, SessaoDoServidor, HttpCatalogoSyncClient,
// HttpLeaseClient, HttpClienteDeManifesto). Ele é o servidor de licença, então a licença sempre
// recusa: login, refresh e heartbeat nunca aceitam. Catálogo, leases e manifesto fazem o trabalho
// de verdade para quem apresenta um Bearer. O plano da conta responde "sem pagamento" (nenhuma vaga
// de cliente); só a chamada própria de um teste (PUT /v1/teste/plano) muda o limite.
//
// Uso: dotnet run --project stubs/Servidor -- --urls http://127.0.0.1:5080 [--manifestos <pasta>]
// (<pasta>/<canal>.json é o manifesto servido para o canal). Aponte o coletor com
// Coletor__Servidor__BaseUrl=http://127.0.0.1:5080/v1
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var pastaDosManifestos = app.Configuration["manifestos"];

var trava = new object();
var clientes = new List<Cliente>();
long proximoId = 1;
var plano = new Plano("Sem assinatura", 0);
var leases = new Dictionary<string, Lease>();

var v1 = app.MapGroup("/v1");

// --- licença: sempre recusa ---
v1.MapPost("/auth/login", (Login login) =>
    string.IsNullOrWhiteSpace(login.Email) || string.IsNullOrWhiteSpace(login.Senha)
        ? Erro(400, "VALIDACAO", "E-mail e senha são obrigatórios.")
        : Erro(401, "CREDENCIAIS_INVALIDAS", "E-mail ou senha não conferem."));
v1.MapPost("/auth/refresh", () => Erro(401, "REFRESH_INVALIDO", "Sessão inválida."));
v1.MapPost("/auth/logout", () => Results.NoContent());
v1.MapPost("/devices/{deviceId}/heartbeat", (string deviceId) => Erro(401, "NAO_AUTENTICADO", "Sessão inválida para este dispositivo."));

// --- catálogo, leases e manifesto: exigem Bearer ---
var protegido = v1.MapGroup("").AddEndpointFilter(async (contexto, proximo) =>
    contexto.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
        ? await proximo(contexto)
        : Erro(401, "NAO_AUTENTICADO", "Falta o token de acesso."));

protegido.MapGet("/clients", (int pagina, int tamanho) =>
{
    lock (trava)
    {
        var itens = clientes.OrderBy(c => c.Id).Skip(pagina * tamanho).Take(tamanho).ToList();
        return Results.Ok(new { itens, pagina, tamanho, total = (long)clientes.Count });
    }
});

protegido.MapPost("/clients", (NovoCliente novo) =>
{
    if (string.IsNullOrWhiteSpace(novo.Cnpj) || novo.Cnpj.Length != 14 || !novo.Cnpj.All(char.IsAsciiDigit))
        return Erro(400, "VALIDACAO", "CNPJ inválido.");
    lock (trava)
    {
        if (clientes.FirstOrDefault(c => c.Cnpj == novo.Cnpj) is { } existente)
            return Results.Ok(existente);
        if (plano.LimiteDeClientes is { } limite && clientes.Count >= limite)
            return Erro(403, "LIMITE_DE_CLIENTES", "O plano não tem vaga de cliente.",
                new { plano = plano.Nome, limite, consumo = clientes.Count });
        var criado = new Cliente(proximoId++, novo.Cnpj, novo.Apelido ?? novo.Cnpj, true);
        clientes.Add(criado);
        return Results.Created($"/v1/clients/{criado.Id}", criado);
    }
});

protegido.MapDelete("/clients/{id:long}", (long id) =>
{
    lock (trava)
    {
        if (clientes.RemoveAll(c => c.Id == id) == 0)
            return Erro(404, "NAO_ENCONTRADO", "Cliente não encontrado.");
        return Results.Ok(new { plano = new { nome = plano.Nome, limiteDeClientes = plano.LimiteDeClientes, clientesEmUso = clientes.Count } });
    }
});

protegido.MapPost("/leases/{cnpj}/acquire", (string cnpj, PedidoDeLease pedido) =>
{
    var agora = DateTimeOffset.UtcNow;
    var ttl = TimeSpan.FromSeconds(pedido.TtlSegundos is > 0 ? pedido.TtlSegundos.Value : 900);
    lock (trava)
    {
        if (leases.TryGetValue(cnpj, out var atual) && atual.ExpiraEm > agora && atual.DeviceId != pedido.DeviceId)
            return Results.Ok(new { resultado = "NEGADO", expiraEm = atual.ExpiraEm, deviceIdDono = atual.DeviceId });
        var concedido = new Lease(pedido.DeviceId, agora + ttl);
        leases[cnpj] = concedido;
        return Results.Ok(new { resultado = "CONCEDIDO", expiraEm = concedido.ExpiraEm, deviceIdDono = (string?)null });
    }
});

protegido.MapPost("/leases/{cnpj}/release", (string cnpj, PedidoDeLease pedido) =>
{
    lock (trava)
    {
        if (leases.TryGetValue(cnpj, out var atual) && atual.DeviceId == pedido.DeviceId)
            leases.Remove(cnpj);
    }
    return Results.NoContent();
});

protegido.MapGet("/updates/manifest", (string canal) =>
{
    var arquivo = pastaDosManifestos is null ? null : Path.Combine(pastaDosManifestos, Path.GetFileName(canal) + ".json");
    return Results.Content(arquivo is not null && File.Exists(arquivo) ? File.ReadAllText(arquivo) : string.Empty, "application/json");
});

// --- só para testes: o programa nunca chama esta rota ---
v1.MapPut("/teste/plano", (Plano novo) =>
{
    lock (trava)
        plano = novo;
    return Results.NoContent();
});

await app.StartAsync();
Console.WriteLine($"Servidor da plataforma (stand-in) ouvindo em {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();

static IResult Erro(int status, string codigo, string mensagem, object? extras = null)
{
    var corpo = new Dictionary<string, object?> { ["codigo"] = codigo, ["mensagem"] = mensagem, ["traceId"] = Guid.NewGuid().ToString("N") };
    foreach (var propriedade in extras?.GetType().GetProperties() ?? [])
        corpo[propriedade.Name] = propriedade.GetValue(extras);
    return Results.Json(corpo, statusCode: status);
}

internal sealed record Login(string? Email, string? Senha);
internal sealed record NovoCliente(string? Cnpj, string? Apelido);
internal sealed record Cliente(long Id, string Cnpj, string Apelido, bool Ativo);
internal sealed record Plano(string Nome, int? LimiteDeClientes);
internal sealed record PedidoDeLease(string DeviceId, int? TtlSegundos);
internal sealed record Lease(string DeviceId, DateTimeOffset ExpiraEm);
