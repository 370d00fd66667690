/*
 * Runs one sequential test that migrates a fresh database and then exercises each repository
 * against the resulting schema. It covers clients, certificates, collection state with notes and
 * events, UI events, configuration, the licence and daily telemetry. Later steps depend on earlier
 * ones, mainly the client id and the note written by the NSU advance.
 */
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Adn;
using ColetorNFSe.Core.Certificados;
using ColetorNFSe.Core.Observabilidade;
using ColetorNFSe.Core.Persistencia;

namespace ColetorNFSe.Tests;

public class PersistenciaTests
{
    [Fact]
    public async Task Migracoes_criam_o_esquema_que_cada_repositorio_usa()
    {
        using var ambiente = new AmbienteDeTeste();
        var migracoes = ambiente.Get<IMigrationRunner>();
        // Both runs return 1, the same value as the current version read afterwards.
        Assert.Equal(1, await migracoes.ApplyPendingAsync());
        Assert.Equal(1, await migracoes.ApplyPendingAsync());
        Assert.Equal(1, await migracoes.GetCurrentVersionAsync());

        var clientes = ambiente.Get<IClienteRepository>();
        var id = await clientes.InserirOuAtualizarAsync("12345678000190", "EMPRESA", "Apelido");
        // Syncing from the catalogue with the same CNPJ returns the existing id. It replaces the
        // apelido and the server id, while RazaoSocial keeps the value from the insert.
        Assert.Equal(id, await clientes.SincronizarDoCatalogoAsync("12345678000190", "Novo", ativo: true, servidorId: 42));
        var cliente = Assert.Single(await clientes.ListarAtivosAsync());
        Assert.Equal(("EMPRESA", "Novo", 42L), (cliente.RazaoSocial, cliente.Apelido, cliente.ServidorId));

        var agora = DateTimeOffset.UtcNow;
        var certificados = ambiente.Get<ICertificadoRepository>();
        await certificados.InserirOuAtualizarAsync(new CertInfo("AB12", "CN=X", "CN=AC", "12345678000190", agora.AddDays(-1), agora.AddYears(1)), id);
        await certificados.AtualizarStatusAsync("AB12", CertStatus.Expirando, agora);
        Assert.Equal(CertStatus.Expirando, Assert.Single(await certificados.ListarPorClienteAsync(id)).Status);

        var coleta = ambiente.Get<IColetaEstadoRepository>();
        // A newly inserted client already has a collection state, which starts in Drenando.
        Assert.Equal(EstadoColeta.Drenando, (await coleta.ObterAsync(id))!.Estado);
        // The note for CHAVE1 sits at NSU 5 in 2026-06, and the cancellation event at NSU 6 sets
        // that note to Cancelada.
        var nota = new NotaParaPersistir("CHAVE1", 5, TipoDocumentoDFe.Nfse, SituacaoNota.Ativa, agora, "2026-06", "/x/n.xml", "h", 10, agora, "12345678000190", null);
        var evento = new EventoParaPersistir("CHAVE1", "Cancelamento", 1, 6, "/x/e.xml", "h", agora, SituacaoNota.Cancelada);
        await coleta.AvancarNsuComNotasAsync(id, 6, EstadoColeta.Drenando, [nota], [evento]);
        await coleta.AvancarNsuComNotasAsync(id, 6, EstadoColeta.Drenando, [nota], [evento]); // repetido: idempotente
        // Moving the NSU back from 6 to 3 throws PersistenciaException rather than rewinding it.
        await Assert.ThrowsAsync<PersistenciaException>(() => coleta.AvancarNsuComNotasAsync(id, 3, EstadoColeta.Drenando, [], []));
        await coleta.AtualizarAgendamentoAsync(id, EstadoColeta.EmDia, agora.AddHours(1), null, 0, "ok", agora);
        var estado = (await coleta.ObterAsync(id))!;
        Assert.Equal((6L, EstadoColeta.EmDia), (estado.UltNsu, estado.Estado));

        var notas = ambiente.Get<INotaRepository>();
        // After the event the note reads as Cancelada, with one competence and a count of 1. The
        // event is stored once even though the advance was repeated.
        var gravada = Assert.Single(await notas.ListarPorClienteAsync(id, "2026-06"));
        Assert.Equal(SituacaoNota.Cancelada, gravada.Situacao);
        Assert.Equal(["2026-06"], await notas.ListarCompetenciasAsync(id));
        Assert.Equal(1, await notas.ContarPorClienteECompetenciaAsync(id, "2026-06"));
        Assert.Single(await ambiente.Get<IEventoRepository>().ListarPorChaveNfseAsync(id, "CHAVE1"));

        var eventosUi = ambiente.Get<IEventoUiRepository>();
        var primeiro = await eventosUi.RegistrarAsync("Teste", null, "um");
        await eventosUi.RegistrarAsync("Teste", "12345678000190", "dois", "Aviso");
        // Listing from the first event's id returns only the later "dois", so that id itself is
        // excluded.
        Assert.Equal("dois", Assert.Single(await eventosUi.ListarRecentesAsync(primeiro, 10)).Mensagem);

        var config = ambiente.Get<IConfiguracaoRepository>();
        await config.DefinirAsync(ChavesConfiguracao.PastaSaida, "/a");
        await config.DefinirAsync(ChavesConfiguracao.PastaSaida, "/b");
        Assert.Equal("/b", await config.ObterAsync(ChavesConfiguracao.PastaSaida));

        var licencas = ambiente.Get<ILicencaRepository>();
        var licenca = await licencas.ObterOuCriarAsync();
        // Saving a copy with session fields keeps the DeviceId, and LimparSessaoAsync then drops
        // the session so TemSessao becomes false.
        await licencas.SalvarAsync(licenca with { Email = "a@b.c", RefreshToken = "r", Plano = new PlanoDaConta("P", 3, 1) });
        var lida = await licencas.ObterOuCriarAsync();
        Assert.Equal((licenca.DeviceId, "r", 3), (lida.DeviceId, lida.RefreshToken, lida.Plano!.LimiteDeClientes));
        await licencas.LimparSessaoAsync();
        Assert.False((await licencas.ObterOuCriarAsync()).TemSessao);

        var telemetria = ambiente.Get<ITelemetriaRepository>();
        var hoje = DateOnly.FromDateTime(agora.UtcDateTime);
        await telemetria.AcumularNotasAsync(hoje, 2);
        await telemetria.AcumularNotasAsync(hoje, 3);
        await telemetria.AcumularFalhaAsync(hoje, MotivoDeFalhaColeta.LeaseNegado);
        await telemetria.AcumularLatenciaAsync(hoje, 50);
        await telemetria.DefinirCertsExpirandoAsync(hoje, 1);
        var dia = Assert.Single(await telemetria.ListarAsync(hoje, hoje));
        // 2 + 3 notes accumulate to 5. The lease-denied failure counts once under LEASE_NEGADO,
        // and the 50 ms latency counts once under bucket 50.
        Assert.Equal((5, 1, 1, 1L), (dia.NotasColetadas, dia.CertsExpirando, dia.ErrosPorChave["LEASE_NEGADO"], dia.LatenciaPorBucket[50]));
        // Confirming with the day's Versao clears PrecisaEnviar, and purging everything before
        // tomorrow removes today's row.
        await telemetria.ConfirmarEnvioAsync(hoje, dia.Versao);
        Assert.False(Assert.Single(await telemetria.ListarAsync(hoje, hoje)).PrecisaEnviar);
        await telemetria.PurgarAnterioresAsync(hoje.AddDays(1));
        Assert.Empty(await telemetria.ListarAsync(hoje, hoje));
    }
}
