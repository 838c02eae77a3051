/*
 * Represents a Windows account as a user source, keyed by its security identifier, with a
 * domain-qualified account name, optional given name and surname, and an optional async
 * display-name lookup. Create builds one from a WindowsIdentity and rejects null and anonymous
 * identities; GetUserDetailsAsync runs the lookup within a timeout.
 */
namespace Oblatix.CyveTor.Server.Users;

using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
  private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

  public string UserType => "Windows";

  public string UserKey { get; }

  public string Username { get; }

  /// <summary>
  /// The account name without its domain.
  /// </summary>
  public string Name => Username[(Username.IndexOf('\\') + 1)..];

  public string ObjectIdentifier => UserKey;

  public string? GivenName { get; init; }

  public string? Surname { get; init; }

  public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
  {
    UserKey = securityId;
    Username = username;
    _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
  }

  /// <summary>
  /// The display name comes from the lookup the user was given, within the timeout.
  /// </summary>
  public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
    new(_getDisplayNameBySidAsync == null ? null : await _getDisplayNameBySidAsync(UserKey, cancellationToken).WaitAsync(timeout, cancellationToken).ConfigureAwait(false));

  public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
  {
    if (windowsIdentity == null)
      throw new ArgumentNullException(nameof(windowsIdentity));

    if (windowsIdentity.User == null)
      throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

    // The SID string becomes UserKey and so also ObjectIdentifier.
    return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
  }
}
