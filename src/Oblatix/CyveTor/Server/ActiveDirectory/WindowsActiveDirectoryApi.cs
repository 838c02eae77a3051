/*
 * An IActiveDirectoryApi implementation with no members, marked as supported only on Windows.
 */
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
