/*
 * Resolves Windows accounts by name or security identifier into WindowsUser objects, moving
 * between account names and SIDs and reading names from the local machine's directory first, then
 * the domain's. Each created user gets GetDisplayNameAsync as its display-name lookup, so display
 * names are fetched later on the thread pool. Failed directory lookups are logged and give null
 * names.
 */
namespace Oblatix.CyveTor.Server.Users;

using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;

using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Windows;

public class WindowsUserFinder : IWindowsUserFinder
{
  [SupportedOSPlatform("windows")]
  public WindowsUser? Find(string username)
  {
    var usernameFinal = username.Contains('\\') || username.Contains('@')
      ? username
      : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";

    var ntAccount = new NTAccount(usernameFinal);

    try
    {
      // Unknown accounts make Translate throw a SystemException subclass, which yields null.
      return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
    }
    catch (SystemException)
    {
      return null;
    }
  }

  [SupportedOSPlatform("windows")]
  public WindowsUser? FindBySecurityId(string securityIdentifier)
  {
    // A malformed SID string makes the SecurityIdentifier constructor throw to the caller; a
    // well-formed but unmapped one yields null.
    return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
  }

  [SupportedOSPlatform("windows")]
  public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
  {
    // Once running, the token is checked around each directory query, and a cancellation thrown
    // there is caught below, logged and returned as null, not as a cancelled task.
    return Task.Run(
      () =>
      {
        try
        {
          foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
          {
            cancellationToken.ThrowIfCancellationRequested();
            var displayName = GetDisplayName(securityIdentifier, contextType);
            cancellationToken.ThrowIfCancellationRequested();
            if (displayName != null)
            {
              return displayName;
            }
          }
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
        }

        return null;
      },
      cancellationToken);
  }

  [SupportedOSPlatform("windows")]
  private string? GetDisplayName(string securityIdentifier, ContextType contextType)
  {
    try
    {
      using var context = new PrincipalContext(contextType);
      using var principal = UserPrincipal.FindByIdentity(context, securityIdentifier);

      if (principal != null)
        return principal.DisplayName;
    }
    catch (Exception ex)
    {
      ApplicationLog.WriteError(ex);
    }

    return null;
  }

  [SupportedOSPlatform("windows")]
  private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
  {
    try
    {
      // A SID with no account makes Translate throw IdentityNotMappedException, which yields null.
      var ntAccount = identityReference.Translate(typeof(NTAccount));
      var (givenName, surname) = GetNames(identityReference.ToString());
      return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetDisplayNameAsync) { GivenName = givenName, Surname = surname };
    }
    catch (IdentityNotMappedException)
    {
      return null;
    }
  }

  /// <summary>
  /// The given name and surname of the first local or domain account with the identifier.
  /// </summary>
  [SupportedOSPlatform("windows")]
  private static (string? GivenName, string? Surname) GetNames(string securityIdentifier)
  {
    foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
    {
      try
      {
        using var context = new PrincipalContext(contextType);
        using var principal = UserPrincipal.FindByIdentity(context, securityIdentifier);
        if (principal != null)
          return (principal.GivenName, principal.Surname);
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
      }
    }

    return (null, null);
  }
}
