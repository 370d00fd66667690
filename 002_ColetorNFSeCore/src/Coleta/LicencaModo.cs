/*
 * Declares the three license modes; nothing here attaches behavior to them.
 */
namespace ColetorNFSe.Core.Coleta;

public enum LicencaModo { Ativo, Graca, Bloqueado }
