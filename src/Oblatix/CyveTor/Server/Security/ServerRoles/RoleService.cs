namespace Oblatix.CyveTor.Server.Security.ServerRoles;

using Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Membership of the system roles.
/// </summary>
public class RoleService(ServerRoleDatabase serverRoleDatabase, IUserAccessor userAccessor)
{
  /// <summary>
  /// Whether the user of the open user context has that username and is a member of the role.
  /// </summary>
  public async Task<bool> IsCurrentUserInSpecificRoleAsync(string? username, SystemRole role, CancellationToken cancellationToken) =>
    userAccessor.User is { } user && string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase)
      && await serverRoleDatabase.IsMemberAsync(RoleId(role), user.UserId, cancellationToken).ConfigureAwait(false);

  /// <summary>
  /// Whether the user of the open user context is a member of the role.
  /// </summary>
  public bool IsCurrentThreadUserInSpecificRole(SystemRole role) =>
    userAccessor.User is { } user && serverRoleDatabase.IsMemberAsync(RoleId(role), user.UserId, CancellationToken.None).GetAwaiter().GetResult();

  private static string RoleId(SystemRole role) => role switch
  {
    SystemRole.Administrator => ServerRoleDatabase.AdministratorsRoleId,
    _ => throw new ArgumentOutOfRangeException(nameof(role))
  };
}
