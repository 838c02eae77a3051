namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A null filter matches every user.
/// </summary>
public record UserDatabaseQuery
{
  /// <summary>
  /// Every user but those marked as deleted; archived ones are kept.
  /// </summary>
  public static readonly UserDatabaseQuery All = new() { IncludeArchived = true };

  public string? UserType { get; init; }

  public string? UserKey { get; init; }

  public int[]? UserIds { get; init; }

  public bool IncludeArchived { get; init; }

  public bool IncludeMarkedAsDeleted { get; init; }

  public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

  public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

  public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
