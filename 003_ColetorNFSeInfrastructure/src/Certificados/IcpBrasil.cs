using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Text;
using System.Text.RegularExpressions;

namespace ColetorNFSe.Infrastructure.Certificados;

/// <summary>
/// Regras de reconhecimento do ecossistema ICP-Brasil.
/// </summary>
public static partial class IcpBrasil
{
    public const string OidClientAuthentication = "1.3.6.1.5.5.7.3.2";

    /// <summary>otherName do CNPJ do titular do e-CNPJ.</summary>
    public const string OidCnpjTitular = "2.16.76.1.3.3";

    private const string OidSubjectAltName = "2.5.29.17";
    private const string OidCertificatePolicies = "2.5.29.32";

    private const string ArcIcpBrasil = "2.16.76.1";
    private const string ArcIcpBrasilTitular = "2.16.76.1.3";

    /// <summary>
    /// <c>true</c> se o certificado autoriza autenticação de cliente TLS. A ausência da extensão
    /// Enhanced Key Usage implica uso irrestrito.
    /// </summary>
    public static bool TemClientAuthentication(X509Certificate2 cert)
    {
        // Only the first EKU extension is examined.
        foreach (var extension in cert.Extensions)
        {
            if (extension is X509EnhancedKeyUsageExtension eku)
            {
                foreach (var oid in eku.EnhancedKeyUsages)
                {
                    if (oid.Value == OidClientAuthentication)
                        return true;
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// <c>true</c> se o certificado parece emitido dentro da ICP-Brasil. Uma condição basta:
    /// política de certificado no arco da ICP-Brasil, ou SAN com otherName do CNPJ do titular.
    /// </summary>
    public static bool PareceIcpBrasil(X509Certificate2 cert)
    {
        if (TemPoliticaIcpBrasil(cert))
            return true;

        foreach (var (oid, _) in OtherNames(cert))
        {
            // This is a prefix match with no trailing dot, unlike the policy check, so an
            // identifier such as "2.16.76.1.30" would also match.
            if (oid.StartsWith(ArcIcpBrasilTitular, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Nome comum (CN) do titular do certificado, ex: <c>"EMPRESA EXEMPLO LTDA:12345678000100"</c>.
    /// O sufixo "<c>:CNPJ</c>" é o padrão ICP-Brasil e é removido aqui. Retorna <c>null</c> se não
    /// houver CN.
    /// </summary>
    public static string? NomeDoTitular(X509Certificate2 cert)
    {
        // SimpleName já entrega o CN sem o prefixo "CN=", mas mantém o sufixo ICP-Brasil
        // ("NOME:CNPJ") grudado — a parte antes do último ":" é o nome do titular.
        var cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (string.IsNullOrWhiteSpace(cn))
            return null;

        // Uses the last colon, so a name that itself contains colons keeps them. A leading colon,
        // or no colon at all, keeps the whole CN.
        var separador = cn.LastIndexOf(':');
        var nome = (separador > 0 ? cn[..separador] : cn).Trim();
        return nome.Length > 0 ? nome : null;
    }

    /// <summary>
    /// CNPJ do titular: otherName <c>2.16.76.1.3.3</c> do SAN, com fallback para um número de
    /// 14 dígitos no Subject DN.
    /// </summary>
    public static string? ExtrairCnpj(X509Certificate2 cert)
    {
        foreach (var (oid, bruto) in OtherNames(cert))
        {
            if (oid != OidCnpjTitular) continue;
            var digitos = ApenasDigitos(bruto);
            // Takes the first 14 digits of the first otherName that has at least 14. Shorter
            // values fall through to the subject.
            if (digitos.Length >= 14) return digitos[..14];
        }

        // Lookarounds demand exactly 14 digits in a row, so longer digit runs do not match. The
        // first such run wins.
        var m = CnpjNoSubject().Match(cert.Subject);
        return m.Success ? m.Value : null;
    }

    private static bool TemPoliticaIcpBrasil(X509Certificate2 cert)
    {
        var extensao = cert.Extensions.FirstOrDefault(e => e.Oid?.Value == OidCertificatePolicies);
        if (extensao is null) return false;

        try
        {
            // Cada PolicyInformation começa com um OID; basta um dentro do arco da ICP-Brasil.
            var leitor = new AsnReader(
                extensao.RawData, AsnEncodingRules.DER).ReadSequence();
            while (leitor.HasData)
            {
                var oid = leitor.ReadSequence().ReadObjectIdentifier();
                // The appended dot stops sibling arcs that share the prefix text from matching.
                if (oid.StartsWith(ArcIcpBrasil + ".", StringComparison.Ordinal))
                    return true;
            }
        }
        catch (AsnContentException)
        {
            // Extensão malformada: não classificamos como ICP-Brasil por política.
        }

        return false;
    }

    /// <summary>Todos os (type-id, valor-bruto) otherName da extensão SAN do certificado.</summary>
    private static IReadOnlyList<(string Oid, byte[] ValorBruto)> OtherNames(X509Certificate2 cert)
    {
        var extensao = cert.Extensions.FirstOrDefault(e => e.Oid?.Value == OidSubjectAltName);
        var resultado = new List<(string, byte[])>();
        if (extensao is null) return resultado;

        try
        {
            var leitor = new AsnReader(
                extensao.RawData, AsnEncodingRules.DER).ReadSequence();
            // Both tags are [0] constructed. The first is the GeneralName choice and the second is
            // the explicit wrapper of the value.
            var otherNameTag = new Asn1Tag(
                TagClass.ContextSpecific, 0, isConstructed: true);
            var explicitTag0 = new Asn1Tag(
                TagClass.ContextSpecific, 0, isConstructed: true);

            while (leitor.HasData)
            {
                var tag = leitor.PeekTag();
                if (tag.TagClass == TagClass.ContextSpecific
                    && tag.TagValue == 0 && tag.IsConstructed)
                {
                    // [0] OtherName ::= SEQUENCE { type-id OID, value [0] EXPLICIT ANY }
                    var otherName = leitor.ReadSequence(otherNameTag);
                    var oid = otherName.ReadObjectIdentifier();
                    // Keeps the full encoding of the inner value, including tag and length. The
                    // digit filter later strips those bytes, unless one of them happens to fall in
                    // the digit range.
                    var valor = otherName.ReadSequence(explicitTag0).ReadEncodedValue().ToArray();
                    resultado.Add((oid, valor));
                }
                else
                {
                    // rfc822Name, dNSName e demais nomes — pula.
                    leitor.ReadEncodedValue();
                }
            }
        }
        catch (AsnContentException)
        {
            // SAN malformado: sem otherName utilizável.
        }

        return resultado;
    }

    /// <summary>Dígitos ASCII de bytes que podem ser DirectoryString (PrintableString/UTF8String).</summary>
    private static string ApenasDigitos(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder(bytes.Length);
        // Compares single bytes, so multibyte UTF-8 digits are dropped.
        foreach (var b in bytes)
            if (b is >= (byte)'0' and <= (byte)'9')
                sb.Append((char)b);
        return sb.ToString();
    }

    [GeneratedRegex(@"(?<!\d)\d{14}(?!\d)")]
    private static partial Regex CnpjNoSubject();
}
