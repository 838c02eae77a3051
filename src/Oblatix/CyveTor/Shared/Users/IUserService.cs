namespace Oblatix.CyveTor.Shared.Users;

public interface IUserService
{
  Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

  /// <summary>
  /// Removes what belongs to the user, then the user's record.
  /// </summary>
  Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken);
}
