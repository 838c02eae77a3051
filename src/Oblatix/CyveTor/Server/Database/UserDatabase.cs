namespace Oblatix.CyveTor.Server.Database;

using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Users;

public class UserDatabase(SqliteDatabase database) : IUserDatabase
{
  public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
    database.QueryAsync(
      """
      SELECT * FROM Users
      WHERE (@p0 IS NULL OR UserType = @p0) AND (@p1 IS NULL OR UserKey = @p1)
        AND (@p2 IS NULL OR UserId IN (SELECT value FROM json_each(@p2)))
        AND (@p3 OR Archived = 0) AND (@p4 OR Deleted = 0)
      ORDER BY UserId
      """,
      Read, cancellationToken,
      query.UserType, query.UserKey, query.UserIds == null ? null : JsonConvert.SerializeObject(query.UserIds), query.IncludeArchived, query.IncludeMarkedAsDeleted);

  public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
  {
    var userId = await database.QueryAsync(
      """
      INSERT INTO Users (UserId, UserType, UserKey, Username, DisplayName, Password, LockSecret, Deleted, Archived)
      VALUES (NULLIF(@p0, 0), @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)
      ON CONFLICT (UserId) DO UPDATE SET UserType = excluded.UserType, UserKey = excluded.UserKey, Username = excluded.Username,
        DisplayName = excluded.DisplayName, Password = excluded.Password, LockSecret = excluded.LockSecret, Deleted = excluded.Deleted,
        Archived = excluded.Archived
      RETURNING UserId
      """,
      r => r.GetInt32(0), cancellationToken,
      user.UserId, user.UserType, user.UserKey, user.Username, user.DisplayName, user.Password, user.LockSecret, user.Deleted, user.Archived).ConfigureAwait(false);
    return user with { UserId = userId.Single() };
  }

  private static ServerUser Read(SqliteDataReader r) => new()
  {
    UserId = r.Get<int>("UserId"),
    UserType = r.Get<string>("UserType")!,
    UserKey = r.Get<string>("UserKey")!,
    Username = r.Get<string>("Username"),
    DisplayName = r.Get<string>("DisplayName")!,
    Password = r.Get<string>("Password"),
    LockSecret = r.Get<string>("LockSecret"),
    Deleted = r.Get<bool>("Deleted"),
    Archived = r.Get<bool>("Archived"),
  };
}
