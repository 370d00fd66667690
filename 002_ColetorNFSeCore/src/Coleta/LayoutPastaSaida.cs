namespace ColetorNFSe.Core.Coleta
{
    using System;
    using System.IO;
    using ColetorNFSe.Core.Persistencia;

    /// <summary>Onde os XMLs são salvos: pasta raiz, por cliente e por competência, e a validação da raiz escolhida.</summary>
    public static class LayoutPastaSaida
    {
        /// <summary>Tamanho do sufixo mais longo que o salvamento pode acrescentar a um caminho.</summary>
        private const int ComprimentoDoSufixoMaisLongo = 87;

        /// <summary>Tamanho máximo de uma pasta raiz escolhida pelo usuário.</summary>
        public const int ComprimentoMaximoDaRaiz = 172;

        /// <summary>Confere uma pasta raiz escolhida e devolve o caminho normalizado para usar e guardar
        /// (<see cref="Path.GetFullPath(string)" />). Devolve a mensagem da tela quando o escolhido não
        /// pode ser o destino; <c>Raiz</c> é <c>null</c> nesse caso.</summary>
        public static RaizValidada ValidarRaiz(string? raiz)
        {
            // Null, empty or whitespace-only input is rejected before normalizing, since trimming
            // would leave nothing to resolve.
            if (string.IsNullOrWhiteSpace(raiz))
            {
                return new RaizValidada(false, null, "Escolha uma pasta para os XMLs.");
            }

            try
            {
                // Path.GetFullPath throws for malformed paths. The catch below turns those
                // exceptions into a screen message instead of letting them propagate.
                var normalizado = NormalizarRaiz(raiz);
                // Length is checked after normalizing, because a relative or padded input can grow
                // or shrink. At the limit of 172 plus the longest save suffix of 87, a full path
                // is at most 259 characters.
                if (normalizado.Length > ComprimentoMaximoDaRaiz)
                {
                    return new RaizValidada(
                        false,
                        null,
                        $"O caminho desta pasta é longo demais (máximo {ComprimentoMaximoDaRaiz} caracteres). " +
                        "Escolha uma pasta mais perto da raiz do disco.");
                }

                return new RaizValidada(true, normalizado, null);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return new RaizValidada(false, null, "Este caminho de pasta não é válido.");
            }
        }

        /// <summary>Subpasta de uma competência para uma nota conforme seu papel: "emitidas" ou
        /// "tomadas"; para os demais papéis, a própria competência.</summary>
        public static string SubPastaDaNota(string competencia, PapelNota papel) => papel switch
        {
            PapelNota.Emitida => Path.Combine(competencia, "emitidas"),
            PapelNota.Tomada => Path.Combine(competencia, "tomadas"),
            _ => competencia,
        };

        /// <summary>
        /// Surrounding spaces are trimmed first so that " C:\x " and "C:\x" normalize to the same
        /// stored root.
        /// </summary>
        public static string NormalizarRaiz(string raiz) => Path.GetFullPath(raiz.Trim());

        /// <summary>
        /// The root is normalized again here, so callers may pass either the raw or the already
        /// validated root.
        /// </summary>
        public static string PastaDoCliente(string raiz, string cnpjSeguro) => Path.Combine(NormalizarRaiz(raiz), cnpjSeguro);

        public static string PastaDaCompetencia(string raiz, string cnpjSeguro, string competencia)
            => Path.Combine(PastaDoCliente(raiz, cnpjSeguro), competencia);

        /// <summary>Só os dígitos ASCII do texto; vazio para null.</summary>
        public static string SoDigitos(string? texto)
            => texto is null ? string.Empty : string.Concat(texto.Where(char.IsAsciiDigit));

        public static bool EhCompetenciaValida(string? competencia)
        {
            // Only the shape "dddd-dd" with ASCII digits is accepted. Anything else, including
            // null and other lengths, returns false.
            return competencia is not null
                && competencia.Length == 7
                && competencia[4] == '-'
                && char.IsAsciiDigit(competencia[0])
                && char.IsAsciiDigit(competencia[1])
                && char.IsAsciiDigit(competencia[2])
                && char.IsAsciiDigit(competencia[3])
                && char.IsAsciiDigit(competencia[5])
                && char.IsAsciiDigit(competencia[6]);
        }
    }
}
