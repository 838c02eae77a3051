namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
  Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

  /// <summary>
  /// Inserts a user without an id, else updates it; returns the stored user.
  /// </summary>
  Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
}
