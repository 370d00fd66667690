/*
 * Checks a file's Authenticode signature by calling the Windows WinVerifyTrust function through
 * P/Invoke, with no UI and revocation checked across the whole chain. Verificar first refuses a
 * missing file, then Conferir builds the file-info and trust-data structures in unmanaged memory.
 * Conferir makes a verify call, then a close call that releases the provider state, and frees
 * every allocation. A zero result is logged as success. Any other code becomes an
 * AtualizacaoRecusadaException whose message pairs Explicar's readable phrase with the hexadecimal
 * code.
 */
using System.Runtime.InteropServices;
using ColetorNFSe.Core.Abstractions;
using ColetorNFSe.Core.Atualizacao;

namespace ColetorNFSe.Infrastructure.Atualizacao;

/// <summary>
/// Confere a assinatura Authenticode do pacote de atualização pelo próprio Windows
/// (<c>WinVerifyTrust</c>, em <i>wintrust.dll</i>), com revogação verificada na cadeia inteira.
/// </summary>
public sealed class VerificadorAuthenticodeWindows : IVerificadorAuthenticode
{
    /// <summary>
    /// Field values for the trust data: no UI, revocation over the whole chain, a file as subject,
    /// and the verify and close state actions used in Conferir's two-call sequence.
    /// </summary>
    private const uint WtdUiNone = 2u;
    private const uint WtdRevokeWholeChain = 1u;
    private const uint WtdChoiceFile = 1u;
    private const uint WtdStateActionVerify = 1u;
    private const uint WtdStateActionClose = 2u;
    private const uint WtdRevocationCheckChain = 0x40u;

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid AcaoDeVerificacaoGenerica = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private readonly ILocalLogger _logger;

    /// <summary>
    /// WinVerifyTrust returns zero when the file is trusted and an error code otherwise; the action
    /// GUID is passed by reference.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, in Guid acao, nint dados);

    public VerificadorAuthenticodeWindows(ILocalLogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    /// <exception cref="AtualizacaoRecusadaException">
    /// O arquivo não existe ou o Windows não confia na assinatura dele.
    /// </exception>
    public void Verificar(string caminhoDoArquivo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caminhoDoArquivo);

        // A missing file is raised as a refusal rather than left to the native call, so callers
        // treat it like any failed signature.
        if (!File.Exists(caminhoDoArquivo))
        {
            throw new AtualizacaoRecusadaException(
                "O pacote de atualização não foi encontrado no disco para verificação de assinatura.");
        }

        int codigo = Conferir(caminhoDoArquivo);
        if (codigo == 0)
        {
            _logger.Info("Assinatura Authenticode do pacote de atualização conferida pelo Windows.");
            return;
        }

        // Example: code -2146762496 becomes uint 0x800B0100 in Explicar, giving "o arquivo não
        // está assinado", and X8 prints the same bits, so the message ends with "(0x800B0100)".
        throw new AtualizacaoRecusadaException(
            $"O Windows não confia na assinatura do pacote de atualização: {Explicar(codigo)} (0x{codigo:X8}).");
    }

    private static int Conferir(string caminho)
    {
        // The marshaled sizes go into each CbStruct, which tells the native API which structure
        // layout it is receiving.
        int tamanhoDoArquivo = Marshal.SizeOf<WintrustFileInfo>();
        int tamanhoDosDados = Marshal.SizeOf<WintrustData>();
        // Three linked blocks: the UTF-16 path, the file info pointing to it, and the trust data
        // pointing to the file info. All must stay allocated until after the close call, so they
        // are freed only in the finally.
        nint caminhoNativo = Marshal.StringToHGlobalUni(caminho);
        nint arquivoNativo = Marshal.AllocHGlobal(tamanhoDoArquivo);
        nint dadosNativos = Marshal.AllocHGlobal(tamanhoDosDados);
        try
        {
            // fDeleteOld is false because the blocks are freshly allocated and hold no earlier
            // structure to release.
            Marshal.StructureToPtr(new WintrustFileInfo
            {
                CbStruct = (uint)tamanhoDoArquivo,
                PcwszFilePath = caminhoNativo,
            }, arquivoNativo, false);

            Marshal.StructureToPtr(new WintrustData
            {
                CbStruct = (uint)tamanhoDosDados,
                DwUIChoice = WtdUiNone,
                FdwRevocationChecks = WtdRevokeWholeChain,
                DwUnionChoice = WtdChoiceFile,
                PFile = arquivoNativo,
                DwStateAction = WtdStateActionVerify,
                DwProvFlags = WtdRevocationCheckChain,
            }, dadosNativos, false);

            int resultado = WinVerifyTrust(IntPtr.Zero, in AcaoDeVerificacaoGenerica, dadosNativos);

            // Libera o estado do provedor com uma segunda chamada.
            var dados = Marshal.PtrToStructure<WintrustData>(dadosNativos);
            // The verify call fills HWVTStateData, so the structure is read back before switching
            // to close; writing a fresh structure would lose that state handle.
            dados.DwStateAction = WtdStateActionClose;
            Marshal.StructureToPtr(dados, dadosNativos, false);
            // Only the verify result is returned; the close call's result is not used.
            WinVerifyTrust(IntPtr.Zero, in AcaoDeVerificacaoGenerica, dadosNativos);

            return resultado;
        }
        finally
        {
            Marshal.FreeHGlobal(dadosNativos);
            Marshal.FreeHGlobal(arquivoNativo);
            Marshal.FreeHGlobal(caminhoNativo);
        }
    }

    /// <summary>
    /// The cast to uint lets the hex literals above int.MaxValue match; any unlisted code gets the
    /// generic phrase.
    /// </summary>
    private static string Explicar(int codigo) => (uint)codigo switch
    {
        0x800B0100 => "o arquivo não está assinado",                               // TRUST_E_NOSIGNATURE
        0x800B0101 => "o certificado de assinatura está expirado",                 // CERT_E_EXPIRED
        0x800B0109 => "a raiz da cadeia não é confiável nesta máquina",            // CERT_E_UNTRUSTEDROOT
        0x800B010C => "o certificado de assinatura foi revogado",                  // CERT_E_REVOKED
        0x80096010 => "o arquivo foi alterado depois de assinado",                 // TRUST_E_BAD_DIGEST
        0x800B0003 => "o formato do arquivo não é reconhecido para verificação",   // TRUST_E_SUBJECT_FORM_UNKNOWN
        0x800B0001 => "não há provedor de confiança para este tipo de arquivo",    // TRUST_E_PROVIDER_UNKNOWN
        0x80092013 => "não foi possível consultar a revogação do certificado",     // CRYPT_E_REVOCATION_OFFLINE
        _ => "a verificação falhou",
    };

    /// <summary>
    /// Field order must follow the native WINTRUST_DATA layout, because StructureToPtr copies the
    /// fields in declared order; fields not set stay zero.
    /// </summary>
    private struct WintrustData
    {
        public uint CbStruct;
        public nint PPolicyCallbackData;
        public nint PSIPClientData;
        public uint DwUIChoice;
        public uint FdwRevocationChecks;
        public uint DwUnionChoice;
        public nint PFile;
        public uint DwStateAction;
        public nint HWVTStateData;
        public nint PwszURLReference;
        public uint DwProvFlags;
        public uint DwUIContext;
        public nint PSignatureSettings;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO. HFile is left zero, so the file is identified by its
    /// path alone.
    /// </summary>
    private struct WintrustFileInfo
    {
        public uint CbStruct;
        public nint PcwszFilePath;
        public nint HFile;
        public nint PgKnownSubject;
    }
}
