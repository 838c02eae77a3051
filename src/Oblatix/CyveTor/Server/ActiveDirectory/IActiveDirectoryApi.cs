/*
 * An interface with no members, implemented by the Windows-only directory class.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
}
