namespace Oblatix.CyveTor.Server.Users;

using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
  /// <summary>
  /// Optional lookup that resolves a display name from the security identifier; null when none was
  /// given.
  /// </summary>
  private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

  public string UserType => "Windows";

  public string UserKey { get; }

  public string Username { get; }

  public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
  {
    // The key is the security identifier string; the account name is kept apart in Username.
    UserKey = securityId;
    Username = username;
    _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
  }

  public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
  {
    if (windowsIdentity == null)
      throw new ArgumentNullException(nameof(windowsIdentity));

    // An anonymous identity has no User identifier, so there would be no key to build.
    if (windowsIdentity.User == null)
      throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

    return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
  }
}
