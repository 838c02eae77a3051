namespace Oblatix.CyveTor.Shared.Windows;

public static class SharedWindowsHelper
{
  /// <summary>
  /// The NetBIOS name of the domain the server runs in; on a machine outside a domain, its own name.
  /// </summary>
  public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
