/*
 * Puts one user in a one-item batch for the allowed-operations query and returns that user's set;
 * Single throws unless exactly one row comes back.
 */
namespace Oblatix.CyveTor.Server.Users;

using Oblatix.CyveTor.Shared.Users;

public static class UserServiceExtensions
{
  public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
  {
    var rows = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken).ConfigureAwait(false);
    return rows.Single().Value;
  }
}
