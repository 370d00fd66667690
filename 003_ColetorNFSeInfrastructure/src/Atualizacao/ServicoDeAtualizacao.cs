using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;
using ColetorNFSe.Core.Configuration;
using ColetorNFSe.Core.Persistencia;
using Microsoft.Extensions.Options;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <summary>
/// O sistema de atualização por trás da UI: fala com o manifesto, baixa o pacote, passa pelas
/// três portas e entrega ao instalador — com a porta de assinatura <b>criptográfica</b>.
/// </summary>
public sealed class ServicoDeAtualizacao : IUpdateService, IDisposable
{
    private const string NomeDaPasta = "atualizacoes";

    private readonly IClienteDeManifesto _cliente;
    private readonly IVerificadorDeAssinaturaDoManifesto _assinatura;
    private readonly IVerificadorAuthenticode _authenticode;
    private readonly ModoAuthenticode _modoAuthenticode;
    private readonly IBaixadorDePacote _baixador;
    private readonly IAplicadorDeAtualizacao _aplicador;
    private readonly IEventoUiRepository _eventos;
    private readonly IAppPaths _paths;
    private readonly IVersaoDoApp _versao;
    private readonly AtualizacaoOptions _opcoes;
    private readonly ILocalLogger _logger;

    // Uma instalação por vez, mesmo que o sino seja clicado duas vezes.
    private readonly SemaphoreSlim _travaDeInstalacao = new(1, 1);

    public ServicoDeAtualizacao(
        IClienteDeManifesto cliente,
        IVerificadorDeAssinaturaDoManifesto assinatura,
        IVerificadorAuthenticode authenticode,
        ModoAuthenticode modoAuthenticode,
        IBaixadorDePacote baixador,
        IAplicadorDeAtualizacao aplicador,
        IEventoUiRepository eventos,
        IAppPaths paths,
        IVersaoDoApp versao,
        IOptions<ColetorOptions> opcoes,
        ILocalLogger logger)
    {
        ArgumentNullException.ThrowIfNull(opcoes);

        _cliente = cliente;
        _assinatura = assinatura;
        _authenticode = authenticode;
        _modoAuthenticode = modoAuthenticode;
        _baixador = baixador;
        _aplicador = aplicador;
        _eventos = eventos;
        _paths = paths;
        _versao = versao;
        _opcoes = opcoes.Value.Atualizacao;
        _logger = logger;

        // Exige is the only mode that can reject a package on Authenticode; any other value is
        // logged once per instance at construction.
        if (_modoAuthenticode != ModoAuthenticode.Exige)
        {
            // Marca a transição: enquanto este log aparecer, o Authenticode não está sendo exigido.
            _logger.Aviso(
                $"Canal de atualização em MODO DE TRANSIÇÃO (A-43): Authenticode não exigido " +
                $"(modo={_modoAuthenticode}). Enquanto não houver certificado de code signing, o " +
                $"pacote é protegido apenas pela assinatura ECDSA do manifesto e pelo sha256.");
        }
    }

    /// <inheritdoc />
    public async Task<ManifestoDeAtualizacao?> VerificarAsync(CancellationToken ct = default)
    {
        if (!_opcoes.Habilitado)
        {
            return null;
        }

        var manifesto = await _cliente
            .ObterAsync(_opcoes.Canal, _versao.Atual, ct)
            .ConfigureAwait(false);
        if (manifesto is null)
        {
            return null;
        }

        try
        {
            ValidarOferta(manifesto);
        }
        catch (AtualizacaoRecusadaException ex)
        {
            await RegistrarRecusaAsync(manifesto, ex, ct).ConfigureAwait(false);
            return null;
        }

        _logger.Info($"Atualização disponível: {manifesto.Versao} (obrigatória: {manifesto.Obrigatoria}).");
        return manifesto;
    }

    /// <inheritdoc />
    public async Task<ResultadoDaAtualizacao> AplicarAsync(
        ManifestoDeAtualizacao manifesto,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifesto);

        // A zero timeout makes this a try-acquire; if it returns false, control never enters the
        // try, so the finally cannot Release a slot this call does not hold.
        if (!await _travaDeInstalacao.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return new ResultadoDaAtualizacao(
                Ok: false,
                MotivoGenerico: "A atualização já está sendo instalada.");
        }

        // Stays null until a destination exists, so the finally only deletes a file that this call
        // created.
        string? pacote = null;
        try
        {
            // A verificação do manifesto é refeita: AplicarAsync pode ser chamado direto, com um
            // manifesto que alguém trouxe de fora do fluxo de busca.
            ValidarOferta(manifesto);

            pacote = PrepararDestino(manifesto);
            await _baixador.BaixarAsync(EnderecoDoPacote(manifesto), pacote, ct).ConfigureAwait(false);
            // The hash is checked before Authenticode and before delivery, so a tampered download
            // is rejected without being handed to WinVerifyTrust or the installer.
            await GarantirHashAsync(manifesto, pacote, ct).ConfigureAwait(false);
            if (_modoAuthenticode == ModoAuthenticode.Exige)
            {
                _authenticode.Verificar(pacote);
            }
            else
            {
                VerificarSemExigir(pacote);
            }

            await _aplicador.AplicarEReiniciarAsync(pacote, ct).ConfigureAwait(false);

            // Entregue ao instalador: o arquivo é dele de agora em diante (ele corre depois que o
            // aplicativo atual encerrar) e NÃO deve ser apagado aqui.
            pacote = null;
            return new ResultadoDaAtualizacao(Ok: true, MotivoGenerico: null);
        }
        catch (AtualizacaoRecusadaException ex)
        {
            // O operador recebe mensagem neutra; o motivo detalhado fica só no log e no registro
            // de eventos.
            await RegistrarRecusaAsync(manifesto, ex, ct).ConfigureAwait(false);
            return new ResultadoDaAtualizacao(
                Ok: false,
                MotivoGenerico:
                    "A atualização foi recusada na verificação de segurança e não foi instalada. " +
                    "O aplicativo continua funcionando na versão atual.");
        }
        catch (AtualizacaoIndisponivelException ex)
        {
            _logger.Aviso("Não foi possível concluir a atualização agora.", ex);
            return new ResultadoDaAtualizacao(
                Ok: false,
                MotivoGenerico: "Não foi possível concluir a atualização agora. Tente de novo mais tarde.");
        }
        finally
        {
            if (pacote is not null)
            {
                ApagarSilenciosamente(pacote);
            }

            // Released on every path, including cancellation and unexpected exceptions, so a
            // failed attempt never blocks later ones.
            _travaDeInstalacao.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose() => _travaDeInstalacao.Dispose();

    /// <summary>
    /// Verifica o Authenticode <b>sem exigir</b> — só registra o resultado (passou/falhou),
    /// para mostrar se exigir quebraria a frota antes de a constante de
    /// <see cref="ModoAuthenticode"/> ser invertida. <b>Jamais</b> recusa a atualização; falha
    /// inesperada (exceção) também é só registrada. No modo <see cref="ModoAuthenticode.Desligado"/>
    /// nem chega a verificar.
    /// </summary>
    private void VerificarSemExigir(string pacote)
    {
        if (_modoAuthenticode == ModoAuthenticode.Desligado)
        {
            _logger.Aviso(
                "A-43: o Authenticode do pacote NÃO foi verificado (modo de transição). A " +
                "atualização segue protegida pela assinatura ECDSA do manifesto e pelo sha256.");
            return;
        }

        try
        {
            _authenticode.Verificar(pacote);
            _logger.Aviso(
                "A-43 (modo SoRegistra): o Authenticode do pacote foi verificado e PASSOU.");
        }
        catch (AtualizacaoRecusadaException ex)
        {
            _logger.Aviso(
                "A-43 (modo SoRegistra): o Authenticode do pacote seria RECUSADO, e a atualização " +
                "foi aplicada assim mesmo. Enquanto esta linha aparecer, exigir Authenticode " +
                "quebraria a frota — não inverta a constante.",
                ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Erro(
                "A-43 (modo SoRegistra): a verificação de Authenticode FALHOU por defeito próprio " +
                "(não é reprovação do pacote), e a atualização seguiu. ⚠️ Investigue antes de " +
                "exigir Authenticode: em modo Exige, esta mesma falha recusaria a atualização.",
                ex);
        }
    }

    /// <summary>
    /// Signature comes first, so version and URL are only read from a manifest whose signature has
    /// been checked.
    /// </summary>
    private void ValidarOferta(ManifestoDeAtualizacao manifesto)
    {
        _assinatura.Verificar(manifesto);
        GarantirQueEhSubidaDeVersao(manifesto);
        // Called only for its exceptions; the Uri is rebuilt where it is needed.
        EnderecoDoPacote(manifesto);
    }

    private void GarantirQueEhSubidaDeVersao(ManifestoDeAtualizacao manifesto)
    {
        if (!VersaoDoApp.TentarAnalisar(manifesto.Versao, out var ofertada))
        {
            throw new AtualizacaoRecusadaException(
                $"O manifesto anuncia uma versão em formato inesperado ('{manifesto.Versao}').");
        }

        if (!VersaoDoApp.TentarAnalisar(_versao.Atual, out var instalada))
        {
            // Sem a versão instalada parseável não dá para garantir "subida": recusa por segurança.
            throw new AtualizacaoRecusadaException(
                $"A versão instalada ('{_versao.Atual}') não é comparável; nada será aplicado.");
        }

        // An equal version is also rejected, so reinstalling the current version or downgrading is
        // refused.
        if (ofertada <= instalada)
        {
            throw new AtualizacaoRecusadaException(
                $"O manifesto oferece a versão {manifesto.Versao}, que não é mais nova que a instalada " +
                $"({_versao.Atual}).");
        }
    }

    /// <summary>Valida o endereço <b>antes</b> do download: um endereço ruim não merece uma viagem.</summary>
    private static Uri EnderecoDoPacote(ManifestoDeAtualizacao manifesto)
    {
        if (!Uri.TryCreate(manifesto.Url, UriKind.Absolute, out var url))
        {
            throw new AtualizacaoRecusadaException("A URL do pacote de atualização não é um endereço absoluto.");
        }

        // Ordinal comparison is enough because Uri normalizes the scheme to lowercase.
        if (!string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new AtualizacaoRecusadaException(
                $"O pacote de atualização só pode vir por HTTPS (veio por '{url.Scheme}').");
        }

        return url;
    }

    /// <summary>
    /// Prepara o destino do pacote, apagando antes o que tiver sobrado de tentativas anteriores.
    /// </summary>
    private string PrepararDestino(ManifestoDeAtualizacao manifesto)
    {
        var pasta = Path.Combine(_paths.BaseDirectory, NomeDaPasta);
        Directory.CreateDirectory(pasta);

        // Every file in the folder is deleted, so nothing else should be stored under this folder.
        foreach (var restante in Directory.EnumerateFiles(pasta))
        {
            ApagarSilenciosamente(restante);
        }

        var extensao = Path.GetExtension(EnderecoDoPacote(manifesto).AbsolutePath);
        // Empty or overlong extensions fall back to ".bin"; for example "/pacote.nupkg" keeps
        // ".nupkg", while "/download" becomes ".bin".
        if (string.IsNullOrWhiteSpace(extensao) || extensao.Length > 8)
        {
            extensao = ".bin";
        }

        // O pacote inteiro do Velopack leva "-full" no nome.
        var sufixoDoPacoteCompleto = extensao.Equals(".nupkg", StringComparison.OrdinalIgnoreCase) ? "-full" : "";

        // Analisar is safe here because ValidarOferta already confirmed TentarAnalisar accepts
        // this version.
        return Path.Combine(
            pasta,
            $"ColetorNFSe-{VersaoDoApp.Analisar(manifesto.Versao)}{sufixoDoPacoteCompleto}{extensao}");
    }

    /// <summary>
    /// Garante a porta sha256. Hash divergente derruba o pacote na hora.
    /// </summary>
    private async Task GarantirHashAsync(
        ManifestoDeAtualizacao manifesto, string pacote, CancellationToken ct)
    {
        string calculado;
        try
        {
            await using var arquivo = File.OpenRead(pacote);
            byte[] bytes = await System.Security.Cryptography.SHA256
                .HashDataAsync(arquivo, ct)
                .ConfigureAwait(false);
            // ToHexString produces uppercase hex; the comparison below ignores case, so a
            // lowercase manifest value still matches.
            calculado = Convert.ToHexString(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AtualizacaoIndisponivelException("Não foi possível ler o pacote baixado.", ex);
        }

        if (!string.Equals(calculado, manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new AtualizacaoRecusadaException(
                "O conteúdo baixado não confere com o sha256 do manifesto assinado.");
        }
    }

    /// <summary>Registra a recusa no log e nos eventos da UI; falha do registro não cancela nada.</summary>
    private async Task RegistrarRecusaAsync(
        ManifestoDeAtualizacao manifesto, AtualizacaoRecusadaException e, CancellationToken ct)
    {
        _logger.Erro($"Atualização {manifesto.Versao} RECUSADA: {e.Message}", e);

        try
        {
            // Any failure while recording is only logged, so a broken event store never turns a
            // refusal into a crash.
            await _eventos.RegistrarAsync(
                    tipo: "AtualizacaoRecusada",
                    clienteCnpj: null,
                    mensagem: $"A atualização {manifesto.Versao} foi recusada na verificação de segurança e não foi instalada.",
                    severidade: "Erro",
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Aviso("Não foi possível registrar o evento de recusa de atualização.", ex);
        }
    }

    private void ApagarSilenciosamente(string caminho)
    {
        try
        {
            File.Delete(caminho);
        }
        catch (Exception limpeza) when (limpeza is IOException or UnauthorizedAccessException)
        {
            // A cada atualização nova, esta pasta é limpa de novo — o que escapar aqui é passageiro.
            _logger.Aviso("Não foi possível apagar o pacote de atualização em disco.", limpeza);
        }
    }
}
