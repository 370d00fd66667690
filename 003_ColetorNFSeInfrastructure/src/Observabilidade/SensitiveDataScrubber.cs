using System.Text.RegularExpressions;
using ColetorNFSe.Core.Observabilidade;

namespace ColetorNFSe.Infrastructure.Observabilidade;

/// <summary>
/// Remove dados sensíveis de mensagens de log: XML fiscal, base64 longo, atribuições de senha ou
/// token, thumbprints e CPF. As expressões são geradas em tempo de compilação, com timeout.
/// </summary>
public sealed partial class SensitiveDataScrubber : ISensitiveDataScrubber
{
  /// <inheritdoc />
  public string Limpar(string texto)
  {
    if (string.IsNullOrEmpty(texto))
    {
      return string.Empty;
    }

    try
    {
      // The order matters: the XML cut goes first so the later rules do not waste effort on
      // content that will be dropped.
      string saida = texto;

      // XML de NFS-e ou evento: corta o texto a partir do marcador encontrado. Cortar o resto é mais
      // seguro e mais simples que tentar mascarar elementos internos.
      Match match = MarcadorXmlFiscal().Match(saida);
      if (match.Success)
      {
        // Everything from the first marker onward is dropped, including any text after the XML.
        saida = $"{saida.AsSpan(0, match.Index)}[XML FISCAL OMITIDO]";
      }

      // base64 longo (certificado, payload assinado etc.).
      saida = Base64Longo().Replace(saida, m => $"[BASE64 OMITIDO: {m.Length} chars]");

      // Atribuição de segredo: senha=..., password = ..., token=...
      saida = AtribuicaoDeSenha().Replace(saida, "$1=[REDACTED]");

      // Thumbprint hexadecimal de 40 caracteres (SHA-1) — mantém os 8 primeiros.
      saida = Thumbprint().Replace(saida, m => $"{m.Value[..8]}[THUMBPRINT MASCARADO]");

      // CPF com ou sem máscara.
      saida = Cpf().Replace(saida, "[CPF MASCARADO]");

      return saida;
    }
    catch (RegexMatchTimeoutException)
    {
      // On a timeout the whole message is replaced, so no part that has not been sanitized leaks
      // out.
      return "[MENSAGEM OMITIDA: timeout ao sanitizar]";
    }
  }

  /// <inheritdoc />
  public bool ChaveDeTelemetriaPermitida(string chave)
  {
    try
    {
      // Identidade sai primeiro (CNPJ/CPF em corrida de dígitos, thumbprint em hexadecimal); o
      // resto só passa se for uma das chaves que o próprio coletor envia.
      if (string.IsNullOrEmpty(chave) || !FormatoDoServidor().IsMatch(chave)
          || CorridaDeDigitos().IsMatch(chave) || (chave.Length == 40 && chave.All(EhHexadecimal)))
      {
        return false;
      }

      return Enum.GetValues<MotivoDeFalhaColeta>().Any(m => m.ParaChaveDeTelemetria() == chave);
    }
    catch (RegexMatchTimeoutException)
    {
      return false;
    }
  }

  /// <summary>Dígito hexadecimal em maiúscula (<c>0-9</c>, <c>A-F</c>).</summary>
  private static bool EhHexadecimal(char c)
    => c is >= 'A' and <= 'F' or >= '0' and <= '9';

  /// <summary>"Código" do servidor: maiúsculas, dígitos e <c>_</c>, começando por letra, até 40 caracteres.</summary>
  [GeneratedRegex(@"^[A-Z][A-Z0-9_]{0,39}$", RegexOptions.None, 250)]
  private static partial Regex FormatoDoServidor();

  /// <summary>Corrida de 11 ou mais dígitos.</summary>
  [GeneratedRegex(@"\d{11,}", RegexOptions.None, 250)]
  private static partial Regex CorridaDeDigitos();

  /// <summary>
  /// Abertura de XML ou de tag fiscal (NFS-e, DPS, evento), sem distinção de caso.
  /// </summary>
  [GeneratedRegex(@"<\?xml|</?(?:infNFSe|NFSe|infDPS|DPS|infPedRegEvento|evento)\b", RegexOptions.IgnoreCase, 250)]
  private static partial Regex MarcadorXmlFiscal();

  /// <summary>Base64 de certificado ou payload — corrida de Base64 de pelo menos 120 caracteres.</summary>
  [GeneratedRegex(@"[A-Za-z0-9+/]{120,}={0,2}", RegexOptions.None, 250)]
  private static partial Regex Base64Longo();

  /// <summary>Atribuição <c>senha=...</c>, <c>password = ...</c>, <c>token: ...</c>, com valor entre aspas ou até o próximo espaço.</summary>
  [GeneratedRegex(@"\b(senha|password|pwd|pass|secret|token)\b\s*[=:]\s*(?:""[^""]*""|'[^']*'|\S+)", RegexOptions.IgnoreCase, 250)]
  private static partial Regex AtribuicaoDeSenha();

  /// <summary>Thumbprint hexadecimal de 40 caracteres (SHA-1) — candidato a mascaramento.</summary>
  [GeneratedRegex(@"\b[0-9a-fA-F]{40}\b", RegexOptions.None, 250)]
  private static partial Regex Thumbprint();

  /// <summary>CPF com ou sem máscara.</summary>
  [GeneratedRegex(@"\b\d{3}\.?\d{3}\.?\d{3}-?\d{2}\b", RegexOptions.None, 250)]
  private static partial Regex Cpf();
}
