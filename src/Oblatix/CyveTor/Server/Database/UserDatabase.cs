/*
 * Stores server users in the Users table. GetAsync is one filtered query that the other getters
 * call with preset queries. SaveAsync is an upsert that both AddAsync and EditInAllServersAsync go
 * through, and Read maps each row back into a ServerUser.
 */
namespace Oblatix.CyveTor.Server.Database;

using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Users;

public class UserDatabase(SqliteDatabase database) : IUserDatabase
{
  /// <summary>
  /// Each filter is skipped when its parameter is NULL. User ids go in as a JSON array that
  /// json_each expands, so ids 3 and 7 become [3,7]. An include flag set to true lets every row
  /// through; when it is false, only rows with Archived or Deleted at 0 pass. Rows are ordered by
  /// UserId.
  /// </summary>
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

  /// <summary>
  /// Same as GetAllUsersAsync but also returns users marked as deleted.
  /// </summary>
  public Task<ServerUser[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken);

  public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

  public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

  /// <summary>
  /// Username, or an empty string when it is null, is passed for both name arguments before
  /// SaveAsync inserts the user.
  /// </summary>
  public async Task<ServerUser?> AddAsync(IUserSource userSource, CancellationToken cancellationToken) =>
    await SaveAsync(ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userSource.Username ?? ""), cancellationToken).ConfigureAwait(false);

  public Task<ServerUser> EditInAllServersAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

  /// <summary>
  /// Removes only the Users row; this statement touches no other table.
  /// </summary>
  public Task DeleteAsync(int id, CancellationToken cancellationToken) => database.ExecuteAsync("DELETE FROM Users WHERE UserId = @p0", cancellationToken, id);

  public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
  {
    // The 21 values below bind to @p0 through @p20 in order, so a new column needs a value at the
    // same position. NULLIF turns a UserId of 0 into NULL, so the insert carries no id and cannot
    // hit the conflict clause. An existing id is updated in place.
    var userId = await database.QueryAsync(
      """
      INSERT INTO Users (UserId, UserType, UserKey, Username, DisplayName, Email, FirstName, LastName, Password, Token, CookieSecret, LockSecret,
        PasswordResetSecret, PasswordResetDate, MailError, PrimaryTeamId, ViewKey, FlagsValue, IdentityProviderType, Deleted, Archived)
      VALUES (NULLIF(@p0, 0), @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19, @p20)
      ON CONFLICT (UserId) DO UPDATE SET UserType = excluded.UserType, UserKey = excluded.UserKey, Username = excluded.Username,
        DisplayName = excluded.DisplayName, Email = excluded.Email, FirstName = excluded.FirstName, LastName = excluded.LastName,
        Password = excluded.Password, Token = excluded.Token, CookieSecret = excluded.CookieSecret, LockSecret = excluded.LockSecret,
        PasswordResetSecret = excluded.PasswordResetSecret, PasswordResetDate = excluded.PasswordResetDate, MailError = excluded.MailError,
        PrimaryTeamId = excluded.PrimaryTeamId, ViewKey = excluded.ViewKey, FlagsValue = excluded.FlagsValue,
        IdentityProviderType = excluded.IdentityProviderType, Deleted = excluded.Deleted, Archived = excluded.Archived
      RETURNING UserId
      """,
      r => r.GetInt32(0), cancellationToken,
      user.UserId, user.UserType, user.UserKey, user.Username, user.DisplayName, user.Email, user.FirstName, user.LastName, user.Password, user.Token,
      user.CookieSecret, user.LockSecret, user.PasswordResetSecret, user.PasswordResetDate, user.MailError, user.PrimaryTeamId, user.ViewKey,
      user.FlagsValue, (int)user.IdentityProviderType, user.Deleted, user.Archived).ConfigureAwait(false);
    // RETURNING yields one row, so Single gives the stored id. The caller gets a copy carrying
    // that id, and the passed record keeps its old UserId.
    return user with { UserId = userId.Single() };
  }

  /// <summary>
  /// NULL columns come back as defaults through Get, so a NULL FlagsValue reads as 0. The enum is
  /// stored as its int value and cast back here.
  /// </summary>
  private static ServerUser Read(SqliteDataReader r) => new()
  {
    UserId = r.Get<int>("UserId"),
    UserType = r.Get<string>("UserType")!,
    UserKey = r.Get<string>("UserKey")!,
    Username = r.Get<string>("Username"),
    DisplayName = r.Get<string>("DisplayName")!,
    Email = r.Get<string>("Email"),
    FirstName = r.Get<string>("FirstName"),
    LastName = r.Get<string>("LastName"),
    Password = r.Get<string>("Password"),
    Token = r.Get<string>("Token"),
    CookieSecret = r.Get<string>("CookieSecret"),
    LockSecret = r.Get<string>("LockSecret"),
    PasswordResetSecret = r.Get<string>("PasswordResetSecret"),
    PasswordResetDate = r.Get<DateTime?>("PasswordResetDate"),
    MailError = r.Get<string>("MailError"),
    PrimaryTeamId = r.Get<int?>("PrimaryTeamId"),
    ViewKey = r.Get<string>("ViewKey"),
    FlagsValue = r.Get<int>("FlagsValue"),
    IdentityProviderType = (ServerUserIdentityProviderType)r.Get<int>("IdentityProviderType"),
    Deleted = r.Get<bool>("Deleted"),
    Archived = r.Get<bool>("Archived"),
  };
}
