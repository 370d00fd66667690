/*
 * Creates self-signed 2048-bit RSA certificates whose subject carries the CNPJ and which have a
 * client-authentication EKU. Unless icp is false, they also get a certificate-policies extension
 * and a subject-alternative-name otherName holding the CNPJ as ASCII bytes. They can be exported
 * as password-protected PKCS#12. CertificadosInstalados removes the given certificates by
 * thumbprint when disposed, using a throwaway AmbienteDeTeste to reach WindowsCertificateStore.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ColetorNFSe.Infrastructure.Certificados;

namespace ColetorNFSe.Tests;

/// <summary>Certificados A1 feitos na hora para os testes (política ICP-Brasil, otherName do CNPJ, EKU de cliente).</summary>
internal static class CertificadosDeTeste
{
    public static X509Certificate2 Criar(string cnpj, DateTimeOffset? notBefore = null, DateTimeOffset? notAfter = null, bool icp = true)
    {
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest($"CN=EMPRESA TESTE LTDA:{cnpj}, O=ICP-Brasil", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        if (icp)
        {
            // In DER, certificatePolicies is an outer SEQUENCE holding one PolicyInformation
            // SEQUENCE with only the policy OID and no qualifiers.
            var politica = new AsnWriter(AsnEncodingRules.DER);
            using (politica.PushSequence())
            using (politica.PushSequence())
                politica.WriteObjectIdentifier("2.16.76.1.2.1.1");
            pedido.CertificateExtensions.Add(new X509Extension("2.5.29.32", politica.Encode(), false));

            var san = new AsnWriter(AsnEncodingRules.DER);
            // The GeneralNames SEQUENCE holds one otherName, a constructed [0]. Its type-id is the
            // CNPJ OID, and its value is an OCTET STRING of the CNPJ digits inside an explicit
            // [0].
            using (san.PushSequence())
            using (san.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                san.WriteObjectIdentifier("2.16.76.1.3.3");
                using (san.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    san.WriteOctetString(System.Text.Encoding.ASCII.GetBytes(cnpj));
            }
            pedido.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));
        }
        // By default the certificate starts one day in the past, so it is already valid when
        // created, and ends one year after its start. If only notBefore is given, notAfter becomes
        // notBefore plus one year.
        var inicio = notBefore ?? DateTimeOffset.UtcNow.AddDays(-1);
        return pedido.CreateSelfSigned(inicio, notAfter ?? inicio.AddYears(1));
    }

    public static byte[] Pfx(X509Certificate2 cert, string senha) => cert.Export(X509ContentType.Pkcs12, senha);
}

/// <summary>Tira do repositório do usuário, no fim do teste, os certificados que o teste instalou.</summary>
internal sealed class CertificadosInstalados(params X509Certificate2[] certificados) : IDisposable
{
    public void Dispose()
    {
        // A new environment is built only to resolve the store; its own temporary folder is
        // deleted when it is disposed.
        using var ambiente = new AmbienteDeTeste();
        foreach (var certificado in certificados)
            ambiente.Get<WindowsCertificateStore>().Remover(certificado.Thumbprint);
    }
}
