/*
 * Stores server roles and their membership in SQLite and turns them into a user's permitted
 * operations. A role's operations live in one comma-separated text column, so GetOperationsAsync
 * splits and parses them, merging every default role with the roles the user is a member of.
 * Membership rows are added, tested and removed per user; removing them still leaves the default
 * roles' operations in effect.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles;

using Oblatix.CyveTor.Server.Database;

/// <summary>
/// ServerRoles keep their operations as a comma-separated list; ServerRoleMembers link them to users.
/// A default role holds every user.
/// </summary>
public class ServerRoleDatabase(SqliteDatabase database)
{
  public const string AdministratorsRoleId = "Administrators";

  public async Task<IReadOnlySet<Operation>> GetOperationsAsync(int userId, CancellationToken cancellationToken)
  {
    var operations = await database.QueryAsync(
      "SELECT Operations FROM ServerRoles WHERE IsDefault OR RoleId IN (SELECT RoleId FROM ServerRoleMembers WHERE UserId = @p0)",
      r => r.GetString(0), cancellationToken, userId).ConfigureAwait(false);
    // Duplicates across roles collapse in the set: rows "A,B" and "B," yield {A, B}, and
    // RemoveEmptyEntries drops the empty piece after the trailing comma.
    return operations.SelectMany(o => o.Split(',', StringSplitOptions.RemoveEmptyEntries)).Select(Enum.Parse<Operation>).ToHashSet();
  }

  public Task AddMemberAsync(string roleId, int userId, CancellationToken cancellationToken) =>
    database.ExecuteAsync("INSERT OR IGNORE INTO ServerRoleMembers (RoleId, UserId) VALUES (@p0, @p1)", cancellationToken, roleId, userId);

  public async Task<bool> IsMemberAsync(string roleId, int userId, CancellationToken cancellationToken) =>
    (await database.QueryAsync("SELECT 1 FROM ServerRoleMembers WHERE RoleId = @p0 AND UserId = @p1", r => r.GetInt32(0), cancellationToken, roleId, userId).ConfigureAwait(false)).Length != 0;

  public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM ServerRoleMembers WHERE UserId = @p0", cancellationToken, userId);
}
