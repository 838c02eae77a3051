/*
 * Casts raw flag integers to AccountFlagValue and splits domain-qualified names.
 */
namespace Oblatix.CyveTor.Shared.Users;

[Flags]
public enum AccountFlagValue
{
  None = 0,
  Master = 1
}

public static class AccountFlags
{
  public static AccountFlagValue Of(int flagsValue) => (AccountFlagValue)flagsValue;
}

/// <summary>
/// Directory names in the domain: DOMAIN\samAccountName or samAccountName@domain.
/// </summary>
public static class CyveTorNames
{
  /// <summary>
  /// DOM\x and x@dom both give x; a bare name comes back whole.
  /// </summary>
  public static string GetSamAccountNameFromNameInDomain(string nameInDomain) =>
    nameInDomain.Contains('\\') ? nameInDomain[(nameInDomain.IndexOf('\\') + 1)..] : nameInDomain.Split('@')[0];

  /// <summary>
  /// DOM\x gives DOM and x@dom gives dom; with neither separator IndexOf returns -1, so the whole
  /// name is returned.
  /// </summary>
  public static string GetDomainFromNameInDomain(string nameInDomain) =>
    nameInDomain.Contains('\\') ? nameInDomain[..nameInDomain.IndexOf('\\')] : nameInDomain[(nameInDomain.IndexOf('@') + 1)..];
}
