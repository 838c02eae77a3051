namespace Oblatix.CyveTor.Server.Security.ServerRoles;

using Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Membership of the system roles.
/// </summary>
public class RoleService(ServerRoleDatabase serverRoleDatabase, IUserDatabase userDatabase, IUserAccessor userAccessor)
{
  /// <summary>
  /// Whether a user of that username is a member of the role.
  /// </summary>
  public async Task<bool> IsCurrentUserInSpecificRoleAsync(string? username, SystemRole role, CancellationToken cancellationToken)
  {
    foreach (var user in (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
    {
      if (await serverRoleDatabase.IsMemberAsync(RoleId(role), user.UserId, cancellationToken).ConfigureAwait(false))
        return true;
    }

    return false;
  }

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
