/*
 * Tests against the server stub, started once for the class through the Stub fixture and shared by
 * all its tests. Each test builds its own AmbienteDeTeste pointed at the stub's address plus
 * "/v1", applies migrations and usually stores a session through Sessao.GuardarAsync. Then it
 * checks login messages, catalog sync, client removal, leases and heartbeat handling.
 * DefinirPlanoAsync gives the plan room before the tests that add clients.
 */
using System.Net.Http.Json;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Coleta;
using ColetorNFSe.Core.Persistencia;
using ColetorNFSe.Core.Ui;

namespace ColetorNFSe.Tests;

public class ServidorTests : IClassFixture<ServidorTests.Stub>
{
    /// <summary>
    /// As an xUnit class fixture it is created once and disposed after the class's last test, so
    /// one stub process serves all of them.
    /// </summary>
    public sealed class Stub : IDisposable
    {
        internal StubEmExecucao Servidor { get; } = StubEmExecucao.Servidor();
        public void Dispose() => Servidor.Dispose();
    }

    private readonly StubEmExecucao _servidor;

    public ServidorTests(Stub stub) => _servidor = stub.Servidor;

    /// <summary>
    /// The configuration key sets the server base address; "/v1" is added to the given address or
    /// to the stub's.
    /// </summary>
    private AmbienteDeTeste Ambiente(string? url = null) =>
        new(new Dictionary<string, string?> { ["Coletor:Servidor:BaseUrl"] = (url ?? _servidor.Url) + "/v1" });

    /// <summary>
    /// Migrations must run first because Sessao writes through the licence repository.
    /// </summary>
    private static async Task<AmbienteDeTeste> ComSessaoAsync(AmbienteDeTeste ambiente)
    {
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        await Sessao.GuardarAsync(ambiente);
        return ambiente;
    }

    [Fact]
    public async Task Login_e_recusado_com_a_mensagem_do_codigo()
    {
        using var ambiente = Ambiente();
        await ambiente.Get<IMigrationRunner>().ApplyPendingAsync();
        var gateway = ambiente.Get<IUiGateway>();

        // An empty e-mail gets the fill-in message and a wrong credential gets the mismatch
        // message plus a trace id; neither leaves a session.
        var vazio = await gateway.LoginAsync("", "senha");
        Assert.Equal((false, "Preencha e-mail e senha corretamente."), (vazio.Sucesso, vazio.MotivoGenerico));
        var errado = await gateway.LoginAsync("contador@escritorio.example", "senha");
        Assert.Equal((false, "E-mail ou credencial não conferem."), (errado.Sucesso, errado.MotivoGenerico));
        Assert.NotNull(errado.TraceId);
        Assert.False((await gateway.ObterSessaoAsync()).Logado);

        // A stored session shows as logged in; logout ends it and records a SessaoEncerrada UI
        // event.
        await Sessao.GuardarAsync(ambiente);
        Assert.True((await gateway.ObterSessaoAsync()).Logado);
        await gateway.LogoutAsync();
        Assert.False((await gateway.ObterSessaoAsync()).Logado);
        Assert.Contains(await ambiente.Get<IEventoUiRepository>().ListarRecentesAsync(0, 10), e => e.Tipo == "SessaoEncerrada");
    }

    [Fact]
    public async Task Catalogo_cria_e_inativa_clientes_locais()
    {
        await _servidor.DefinirPlanoAsync(100);
        using var ambiente = await ComSessaoAsync(Ambiente());
        var catalogo = ambiente.Get<ICatalogoSyncClient>();
        var clientes = ambiente.Get<IClienteRepository>();
        // One client exists only locally and one only on the server, so sync creates the remote
        // one locally with its server id and inactivates the local-only one, giving (1, 1).
        var soLocal = await clientes.InserirOuAtualizarAsync("44444444000144", "Local", "Local");
        var remoto = await catalogo.CadastrarAsync("55555555000155", "Remoto");

        var resultado = await catalogo.SincronizarAsync();

        Assert.Equal((1, 1), (resultado.Criados, resultado.Inativados));
        Assert.Equal(remoto.Id, (await clientes.ObterPorCnpjAsync("55555555000155"))!.ServidorId);
        Assert.False((await clientes.ObterPorIdAsync(soLocal))!.Ativo);
        // Removes the remote entry so the shared stub does not keep it for the class's later
        // tests.
        await catalogo.RemoverAsync(remoto.Id);
    }

    [Fact]
    public async Task Remover_cliente_tira_do_catalogo_e_sem_servidor_nada_muda()
    {
        await _servidor.DefinirPlanoAsync(100);
        using var ambiente = await ComSessaoAsync(Ambiente());
        var remoto = await ambiente.Get<ICatalogoSyncClient>().CadastrarAsync("66666666000166", "Remover");
        var clientes = ambiente.Get<IClienteRepository>();
        // The local client is linked to the remote entry through remoto.Id.
        var id = await clientes.InserirOuAtualizarAsync("66666666000166", "Remover", "Remover", remoto.Id);

        var removido = await ambiente.Get<IUiGateway>().RemoverClienteAsync(id);
        Assert.True(removido.Sucesso);
        Assert.Equal("Plano de teste", removido.Plano!.Nome);
        Assert.False((await clientes.ObterPorIdAsync(id))!.Ativo);

        // No stub was started on this loopback port, so the server call fails. Removal is then
        // refused with ServidorIndisponivel, the client stays active and its collection state is
        // Drenando.
        using var semServidor = await ComSessaoAsync(Ambiente("http://127.0.0.1:9"));
        var outro = await semServidor.Get<IClienteRepository>().InserirOuAtualizarAsync("77777777000177", "Fica", "Fica", 99);
        var recusa = await semServidor.Get<IUiGateway>().RemoverClienteAsync(outro);
        Assert.Equal((false, "ServidorIndisponivel"), (recusa.Sucesso, recusa.Motivo));
        Assert.True((await semServidor.Get<IClienteRepository>().ObterPorIdAsync(outro))!.Ativo);
        Assert.Equal(EstadoColeta.Drenando, (await semServidor.Get<IColetaEstadoRepository>().ObterAsync(outro))!.Estado);
    }

    [Fact]
    public async Task Lease_de_outro_dispositivo_bloqueia_o_cliente()
    {
        using var ambiente = await ComSessaoAsync(Ambiente());
        using (var http = new HttpClient())
        {
            // Another bearer takes the lease for this CNPJ first, posting straight to the stub
            // with a 600-second TTL.
            http.DefaultRequestHeaders.Authorization = new("Bearer", "outro");
            var resposta = await http.PostAsJsonAsync($"{_servidor.Url}/v1/leases/88888888000188/acquire", new { deviceId = "outro-dispositivo", ttlSegundos = 600 });
            Assert.Contains("CONCEDIDO", await resposta.Content.ReadAsStringAsync());
        }
        // This device is denied and told which device holds the lease.
        var lease = await ambiente.Get<ILeaseClient>().RenovarOuAdquirirAsync("88888888000188", "este", CancellationToken.None);
        Assert.Equal((ResultadoLease.Negado, "outro-dispositivo"), (lease.Resultado, lease.DeviceIdDono));

        var id = await ambiente.Get<IClienteRepository>().InserirOuAtualizarAsync("88888888000188", "Disputado", "Disputado");
        // Collecting for that client sets its state to Bloqueado with "Lease negado" as the last
        // status.
        await ambiente.Get<IColetaOrchestrator>().ColetarAsync(id, CancellationToken.None);
        var estado = (await ambiente.Get<IColetaEstadoRepository>().ObterAsync(id))!;
        Assert.Equal((EstadoColeta.Bloqueado, "Lease negado"), (estado.Estado, estado.UltimoStatusProcessamento));
    }

    [Fact]
    public async Task Heartbeat_recusado_encerra_a_sessao_guardada()
    {
        using var ambiente = await ComSessaoAsync(Ambiente());
        var licenca = ambiente.Get<ILicenseService>();
        Assert.True(licenca.PodeOperar());

        // The heartbeat throws SemSessaoException, after which the service can no longer operate
        // and the licence record has no session.
        await Assert.ThrowsAsync<Core.Servidor.SemSessaoException>(() => licenca.HeartbeatAsync());

        Assert.False(licenca.PodeOperar());
        Assert.False((await ambiente.Get<ILicencaRepository>().ObterOuCriarAsync()).TemSessao);
    }
}
