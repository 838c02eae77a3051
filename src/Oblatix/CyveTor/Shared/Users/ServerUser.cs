namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A stored user, found by type and key; changes return a new copy.
/// </summary>
public record ServerUser
{
  public int UserId { get; init; }

  public string UserType { get; init; } = "";

  public string UserKey { get; init; } = "";

  public string? Username { get; init; }

  public string DisplayName { get; init; } = "";

  /// <summary>
  /// The PasswordHasher hash of a local account's password.
  /// </summary>
  public string? Password { get; init; }

  public string? LockSecret { get; init; }

  public bool Deleted { get; init; }

  /// <summary>
  /// Archived (deactivated) users take no seat.
  /// </summary>
  public bool Archived { get; init; }

  public static ServerUser CreateNew(string userType, string userKey, string username, string displayName) =>
    new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName };
}
