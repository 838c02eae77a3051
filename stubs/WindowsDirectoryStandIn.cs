// Stand-in for the Windows directory (Active Directory and the machine's accounts), which this
// machine does not have: the accounts come from the JSON file that the setting
// Directory:StandInFile names, an array of { SecurityId, Account ("DOMAIN\name"), DisplayName,
// GivenName, Surname }.
#pragma warning disable CA1416 // WindowsUser is made for Windows; here it carries the stand-in's accounts.
namespace Oblatix.CyveTor.Server.Users;

using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;

public record DirectoryAccount(string SecurityId, string Account, string? DisplayName, string? GivenName, string? Surname);

public class WindowsDirectoryStandIn(IConfiguration configuration) : IWindowsUserFinder
{
  /// <summary>
  /// Finds DOMAIN\name, or a name without its domain.
  /// </summary>
  public WindowsUser? Find(string username) =>
    Create(Accounts().FirstOrDefault(a => a.Account.EqualsIgnoreCase(username) || a.Account.Split('\\').Last().EqualsIgnoreCase(username)));

  public WindowsUser? FindBySecurityId(string securityIdentifier) => Create(Accounts().FirstOrDefault(a => a.SecurityId == securityIdentifier));

  private DirectoryAccount[] Accounts() =>
    configuration["Directory:StandInFile"] is { } file ? JsonConvert.DeserializeObject<DirectoryAccount[]>(File.ReadAllText(file)) ?? [] : [];

  private static WindowsUser? Create(DirectoryAccount? account) =>
    account == null
      ? null
      : new WindowsUser(account.SecurityId, account.Account, (_, _) => Task.FromResult(account.DisplayName)) { GivenName = account.GivenName, Surname = account.Surname };
}
