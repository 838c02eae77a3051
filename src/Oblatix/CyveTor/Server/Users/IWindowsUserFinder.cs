namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Windows accounts: WindowsUserFinder on Windows, the directory stand-in elsewhere.
/// </summary>
public interface IWindowsUserFinder
{
  WindowsUser? Find(string username);

  WindowsUser? FindBySecurityId(string securityIdentifier);
}
