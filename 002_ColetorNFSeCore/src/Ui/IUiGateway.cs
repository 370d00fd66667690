namespace ColetorNFSe.Core.Ui;

using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Coleta;

/// <summary>
/// O limite Core↔UI (UI.md §2 e §2.5): tudo que a tela precisa do coletor em um gateway único.
/// A implementação no processo da UI (sem IPC — chamada in-process) delega às portas do Core e
/// compõe o snapshot do dashboard. Regras: nunca entregar secret material (PFX, senha, chave de
/// criptografia, dbPassphrase, refresh/access token); segredo entra/sai só pelos comandos
/// dedicados e sai do processo da UI direto para o coletor; em erro, devolve código + mensagem
/// mapeada (§8); nada bloqueante — operações longas devolvem o resultado e a tela lê o progresso
/// pelos dados do banco.
/// </summary>
public interface IUiGateway
{
    /// <summary>Um snapshot completo, coerente só para a leitura: status do coletor + resumo por cliente (UI.md §2.1–§2.3).</summary>
    public Task<DashboardSnapshot> ObterDashboardAsync(CancellationToken ct = default);

    /// <summary>Notas persistidas de um cliente (todas ou só de uma competência — yyyy-MM), mais recentes primeiro (UI.md §9.1).</summary>
    public Task<IReadOnlyList<NotaResumo>> ListarNotasAsync(int clienteId, string? competencia = null, CancellationToken ct = default);

    /// <summary>As competências com notas de um cliente — para o cliente da tela escolher o mês, conforme o plano dele (StatusColeta.md §3).</summary>
    public Task<IReadOnlyList<string>> ListarCompetenciasAsync(int clienteId, CancellationToken ct = default);

    /// <summary>Eventos posteriores ao <paramref name="desdeId"/>, em ordem (log recente da tela, UI.md §5.2 + §10).</summary>
    public Task<IReadOnlyList<EventoUi>> ListarEventosRecentesAsync(long desdeId, CancellationToken ct = default);

    /// <summary>
    /// Certificados detectados: o da instalação, pelo CNPJ do cadastro (CNPJ A1 ou, no plano
    /// organizacional, CPF que representa o CNPJ no Portal do Gov — Núcleo.md §2, Servidor.md §5.1)
    /// e os do diretório configurado (<c>BriroLio_CertPath</c>, PRIMEIRO_USO.md §4.1). Metadados e
    /// expiração — sem PFX nem senha.
    /// </summary>
    public Task<IReadOnlyList<CertificadoDetectado>> ListarCertificadosDetectadosAsync(CancellationToken ct = default);

    /// <summary>
    /// Nova instalação (UI.md §Novo cliente, carga revisada): cadastra o PFX do cliente neste
    /// coletor (quem coleta é quem detém a máquina dele — chave de criptografia local) e cria o
    /// cliente de coleta. Sem rede e sem dependências de outro cadastro. Mapeamento de erro em
    /// UI.md §8 (certificado inválido vs senha incorreta); secrets só batem aqui — o componente de
    /// criptografia os recebe e não os devolve (§2.4).
    /// </summary>
    public Task<ImportarCertificadoResultado> ImportarCertificadoAsync(ImportarCertificadoComando comando, CancellationToken ct = default);

    /// <summary>
    /// Cadastra como cliente um certificado já instalado — do diretório configurado ou do
    /// repositório de certificados do usuário — escolhido na tela, em vez de um PFX por caminho +
    /// senha.
    /// </summary>
    public Task<RegistrarCertificadoInstaladoResultado> RegistrarClienteDeCertificadoInstaladoAsync(string thumbprint, string? apelido, CancellationToken ct = default);

    /// <summary>Pausa a coleta de um cliente — comando local do operador (Servidor.md §9.7: pausa nos dois lados, UI → SetEstado).</summary>
    public Task<ComandoColetaResultado> PausarClienteAsync(int clienteId, CancellationToken ct = default);

    /// <summary>Retoma a coleta de um cliente pausado (comando do §2.3).</summary>
    public Task<ComandoColetaResultado> RetomarClienteAsync(int clienteId, CancellationToken ct = default);

    /// <summary>Autoatendimento de remoção (BriroLio.md carga revisada): confirmada a intenção pelo coletor, o receptor <c>cancelado</c> vai ao catálogo, o cliente sai da lista e da escolha do código CNPJ, e a saída fica intacta. Em catálogo fora do ar → motivo <c>ServidorIndisponivel</c>, sem efeito. Sem operador do lado do receptor, a atualização equivalente chega em quarentena (Servidor.md §9).</summary>
    public Task<RemoverClienteResultado> RemoverClienteAsync(int clienteId, CancellationToken ct = default);

    /// <summary>Quantas notas (PDF/XML, não eventos) o coletor já persistiu para um cliente — vale o total do cliente, sem filtrar por competência/janela de datas da consulta (StatusColeta.md §1.5)</summary>
    public Task<int> ContarNotasDoClienteAsync(int clienteId, CancellationToken ct = default);

    /// <summary>
    /// Congestionamento informado sem detecção ("força as NSE agora", .NET/Avalonia.md §4.6): marca o cliente
    /// para ser consultado logo no próximo ciclo da coleta — sem tocar na regra adaptativa de
    /// agendamento e sem reduzir a granularidade dela. Só faz sentido com a coleta ativa.
    /// </summary>
    public Task<ComandoColetaResultado> ForcarColetaAsync(int clienteId, CancellationToken ct = default);

    /// <summary>
    /// Pasta de saída manual (UI.md §3.1): troca a pasta-raiz onde o coletor grava XML/PDF
    /// e quarentena/associação. O teste de gravação roda antes do comando — falha devolve
    /// o motivo para a tela, com a pasta anterior mantida, e registra evento;
    /// sucesso grava na configuração local (Núcleo.md §1.2) e registra evento.
    /// </summary>
    public Task<DefinirPastaSaidaResultado> DefinirPastaSaidaAsync(string caminho, CancellationToken ct = default);

    /// <summary>Pasta-raiz atual de saída do coletor (configuração local, Núcleo.md §1.2); <c>null</c> quando o operador ainda não escolheu (.NET/Avalonia.md §4.3, primeira execução).</summary>
    public Task<string?> ObterPastaSaidaAsync(CancellationToken ct = default);

    /// <summary>A pasta de saída de um cliente na competência pedida — para a tela abri-la.</summary>
    public Task<AbrirPastaResultado> ObterPastaDoClienteAsync(int clienteId, string competencia, CancellationToken ct = default);

    /// <summary>Exporta as notas escolhidas (pelas chaves) de um cliente para o caminho de destino.</summary>
    public Task<ExportarNotasResultado> ExportarNotasAsync(int clienteId, IReadOnlyList<string> chaves, string caminhoDestino, CancellationToken ct = default);

    /// <summary>Entra na conta do servidor com e-mail e senha.</summary>
    public Task<LoginResultadoUi> LoginAsync(string email, string senha, CancellationToken ct = default);

    /// <summary>Encerra a sessão atual.</summary>
    public Task LogoutAsync(CancellationToken ct = default);

    /// <summary>A sessão atual, como a tela a exibe.</summary>
    public Task<SessaoUi> ObterSessaoAsync(CancellationToken ct = default);

    /// <summary>A atualização do coletor, como a tela a exibe.</summary>
    public Task<AtualizacaoUi> ObterAtualizacaoAsync(CancellationToken ct = default);

    /// <summary>Aplica a atualização do coletor.</summary>
    public Task<ResultadoDaAtualizacao> AplicarAtualizacaoAsync(CancellationToken ct = default);
}
