/*
 * Holds immutable records for client-catalog sync counts and single catalog entries.
 */
namespace ColetorNFSe.Core.Coleta;

public sealed record ResultadoDaSincronizacao(int Criados, int Atualizados, int Inativados);

public sealed record ClienteDoCatalogo(long Id, string Cnpj, string Apelido, bool Ativo);
