/*
 * Immutable record holding a domain name, compared by value.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
