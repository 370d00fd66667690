/*
 * Contracts for importing a PFX with its password, optionally checked against an expected CNPJ,
 * and for reading certificates from a store by thumbprint or as a full list. CertImportFalha names
 * each reason an import can fail.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ColetorNFSe.Core.Certificados
{
    // valida o PFX antes de persistir
    public interface ICertificateImportService
    {
        Task<CertImportResult> ImportAsync(
            byte[] pfxBytes,
            string senha,
            string cnpjEsperado = null,
            CancellationToken ct = default);
    }

    public interface ICertificateStoreReader
    {
        // procura certificado por thumbprint
        X509Certificate2 Find(string thumbprint);

        // lista o conteúdo do repositório
        IReadOnlyList<CertInfo> ListAll();
    }

    public enum CertImportFalha
    {
        /// <summary>
        /// Nenhuma at 0 is both the default value and the code for an import with no failure.
        /// </summary>
        Nenhuma = 0,
        SenhaInvalidaOuArquivoCorrompido = 1,
        NaoEhIcpBrasil = 2,
        SemClientAuthentication = 3,
        ForaDaValidade = 4,
        SemChavePrivada = 5,
        CnpjNaoIdentificado = 6,
        CnpjDivergente = 7,
    }
}
