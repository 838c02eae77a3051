namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
  Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

  /// <summary>
  /// Inserts a user without an id, else updates it; returns the stored user.
  /// </summary>
  Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

  /// <summary>
  /// The database holds one server, so this is a save.
  /// </summary>
  Task<ServerUser> EditInAllServersAsync(ServerUser user, CancellationToken cancellationToken);

  /// <summary>
  /// Every user, those marked as deleted too.
  /// </summary>
  Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken);

  Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

  Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

  Task<ServerUser?> AddAsync(IUserSource userSource, CancellationToken cancellationToken);

  Task DeleteAsync(int id, CancellationToken cancellationToken);
}
