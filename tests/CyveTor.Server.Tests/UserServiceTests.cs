/*
 * Drives UserService against the server container, with directory lookups read from a JSON file in
 * the data folder that the constructor names through a setting. Users are seeded through
 * IUserDatabase and related rows through SQL. The tests then call the service methods for
 * creation, locking, password resets, mail errors, deletion, duplicate renaming, name syncing and
 * allowed operations, and read the effects back with GetAsync. Several tests change License or
 * AuthenticationType partway through, so the later assertions in those tests run under the new
 * settings.
 */
#pragma warning disable CA1416 // WindowsUser is made for Windows; here the directory stand-in serves it.
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

/// <summary>
/// UserService through the container the start builds, on users the tests store.
/// </summary>
public class UserServiceTests : IDisposable
{
  /// <summary>
  /// The constructor points the setting at this file and WriteDirectory fills it, so both must
  /// build the same path.
  /// </summary>
  private const string DirectoryFile = "directory.json";
  private readonly ServerFactory _server = new();

  public UserServiceTests() => _server.Settings["Directory:StandInFile"] = Path.Combine(_server.DataDir, DirectoryFile);

  public void Dispose() => _server.Dispose();

  private UserService Users => _server.Get<UserService>();

  private Task<ServerUser> SaveAsync(ServerUser user) => _server.Get<IUserDatabase>().SaveAsync(user, default);

  /// <summary>
  /// The user key defaults to the lower-cased username, so "Bob" gets the key "bob". The type
  /// defaults to CyveTor.
  /// </summary>
  private Task<ServerUser> AddAsync(string username, string type = "CyveTor", string? key = null) =>
    SaveAsync(ServerUser.CreateNew(type, key ?? username.ToLower(), username, username));

  /// <summary>
  /// Users marked as deleted are included. A null result therefore means the row itself is gone,
  /// while a user that is only marked as deleted still comes back.
  /// </summary>
  private async Task<ServerUser?> GetAsync(int userId) =>
    (await _server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserIds(userId) with { IncludeMarkedAsDeleted = true }, default)).SingleOrDefault();

  /// <summary>
  /// Writes the accounts as one JSON array and replaces any earlier content of the file.
  /// </summary>
  private void WriteDirectory(params object[] accounts) => File.WriteAllText(Path.Combine(_server.DataDir, DirectoryFile), JsonConvert.SerializeObject(accounts));

  /// <summary>
  /// Returns the GZip-compressed UTF-8 bytes as Base64. The reset tests send tokens and cookie
  /// secrets in this form.
  /// </summary>
  private static string Compressed(string text)
  {
    using var output = new MemoryStream();
    using (var gzip = new GZipStream(output, CompressionMode.Compress))
      gzip.Write(Encoding.UTF8.GetBytes(text));
    // The inner using has already disposed the GZip stream, which writes its final block. Reading
    // the buffer before that could give incomplete data.
    return Convert.ToBase64String(output.ToArray());
  }

  [Fact]
  public async Task GetOrCreate_CreatesADirectoryUserOnce_ArchivesPastTheSeatLimit_AndNeverCreatesLocalAccounts()
  {
    // The name lookup delegate returns the display name for this account.
    var source = new WindowsUser("S-1-5-21-7", @"EXAMPLE\asmith", (_, _) => Task.FromResult<string?>("Ann Smith"));

    var created = await Users.GetOrCreateUserAsync(source, default);
    var found = await Users.GetOrCreateUsersAsync([source], default);

    // The first call creates the user, deactivated as past the seat limit, and the batch call
    // afterwards finds the same row and creates no new one.
    Assert.False(created.Existed);
    Assert.Equal(("Windows", "S-1-5-21-7", "Ann Smith", true), (created.ServerUser.UserType, created.ServerUser.UserKey, created.ServerUser.DisplayName, created.ServerUser.IsDeactivated));
    Assert.Equal(created.ServerUser.UserId, Assert.Single(found).UserId);
    // An unknown local CyveTor account is never created on demand and raises
    // UserNotFoundException.
    await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(new CyveTorUser("nobody"), default));

    // After License name and key are cleared, the next new directory user is created active.
    await _server.SetAsync("License", new { Name = (string?)null, Key = (string?)null });
    Assert.False((await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-8", @"EXAMPLE\bjones"), default)).ServerUser.IsDeactivated);
  }

  [Fact]
  public async Task LockAndUnlock_TheRightLockSecretSetsThePassword()
  {
    var user = await AddAsync("bob");
    // Locking an unknown user returns null. "Bob" finds the user saved as "bob", and the stored
    // lock secret is the hash of the given secret.
    Assert.Null(await Users.LockUserAsync(new CyveTorUser("nobody", lockSecret: "lock"), default));
    Assert.Equal(SecretHasher.Hash("lock"), (await Users.LockUserAsync(new CyveTorUser("Bob", lockSecret: "lock"), default))!.LockSecret);

    // A wrong lock secret returns null and leaves the user locked. The right secret clears the
    // lock and stores the new password hash and the encoded token.
    Assert.Null(await Users.UnlockUserAsync(new CyveTorUser("bob", password: "new", token: "t", cookieSecret: "c", lockSecret: "wrong"), default));
    await Users.UnlockUserAsync(new CyveTorUser("bob", password: "new", token: "t", cookieSecret: "c", lockSecret: "lock"), default);

    var unlocked = (await GetAsync(user.UserId))!;
    Assert.Null(unlocked.LockSecret);
    Assert.True(_server.Get<PasswordHasher>().VerifyPassword(unlocked.Password!, "new"));
    Assert.Equal("t", SecretHasher.Decode(unlocked.Token!));
  }

  [Fact]
  public async Task ForgetResetAndHardReset_AndExpiredResetsAreRemoved()
  {
    var user = await AddAsync("bob");
    // This user's reset is dated two days back, so the expired-reset sweep below clears it.
    var stale = await SaveAsync((await AddAsync("old")).ForgetPassword("x", DateTime.Now.AddDays(-2)));
    // bob's reset is dated now, so it survives the sweep.
    await Users.ForgetPasswordAsync(new CyveTorUser("bob", passwordResetSecret: "reset") { PasswordResetDate = DateTime.Now }, default);
    CyveTorUser Reset(string secret) => new("bob", password: "new", token: Compressed("t"), cookieSecret: Compressed("c"), passwordResetSecret: secret);

    await Users.RemoveAllExpiredPasswordResetsAsync(default);
    Assert.Null((await GetAsync(stale.UserId))!.PasswordResetSecret);
    // The raw secret is refused. The reset matches only the SHA-512 of the hashed secret, which
    // the next call builds.
    Assert.Null(await Users.ResetPasswordAsync(Reset("reset"), default));

    var reset = (await Users.ResetPasswordAsync(Reset(SecretHasher.Hash("reset").ToSha512()), default))!;
    Assert.True(_server.Get<PasswordHasher>().VerifyPassword(reset.Password!, "new"));
    // The token sent compressed comes back as plain "t", and a successful reset clears the stored
    // reset secret.
    Assert.Equal(("t", null), (reset.Token, (await GetAsync(user.UserId))!.PasswordResetSecret));

    // A hard reset needs no reset secret and sets the password directly.
    var hard = (await Users.ResetPasswordHardAsync(new CyveTorUser("bob", password: "hard", token: Compressed("t"), cookieSecret: Compressed("c")), default))!;
    Assert.True(_server.Get<PasswordHasher>().VerifyPassword(hard.Password!, "hard"));
  }

  [Fact]
  public async Task MailErrorOnlyOnLockedLocalAccounts_PrimaryTeam_Email_Deactivate()
  {
    // The three users are a locked local account, a locked Windows account and an active local
    // account. Only the first may hold a mail error.
    var locked = await SaveAsync((await AddAsync("bob")).Lock("s"));
    var windows = await SaveAsync((await AddAsync("win", "Windows", "S-1")).Lock("s"));
    var active = await AddAsync("ann");

    await Users.SetMailErrorAsync(locked.UserId, "bounced", default);
    Assert.Equal("bounced", (await GetAsync(locked.UserId))!.MailError);
    // An unknown id raises ArgumentException, and each of the other two users raises
    // InvalidOperationException.
    await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(999, "x", default));
    await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(windows.UserId, "x", default));
    await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(active.UserId, "x", default));

    Assert.Equal(7, (await Users.SetPrimaryTeamAsync(active.UserId, 7, default))!.PrimaryTeamId);
    // For an unknown id SetPrimaryTeamAsync returns null and does not throw.
    Assert.Null(await Users.SetPrimaryTeamAsync(999, 7, default));

    await Users.ChangeUserEmailAsync(active.UserId, "ann@example.com", default);
    Assert.Equal("ann@example.com", (await GetAsync(active.UserId))!.Email);

    Assert.True((await Users.DeactivateAsync(active, default))!.IsDeactivated);
    // A user that was never saved is not found, so deactivating it returns null.
    Assert.Null(await Users.DeactivateAsync(ServerUser.CreateNew("CyveTor", "nobody", "nobody", ""), default));
  }

  [Fact]
  public async Task Delete_RemovesEveryReference_AndASecondDeleteDoesNothing()
  {
    var user = await AddAsync("bob");
    var other = await AddAsync("ann");
    var database = _server.Get<SqliteDatabase>();
    // Seeds rows that point to bob in each table, plus one team membership and one assignment for
    // ann that must survive the delete.
    await database.ExecuteAsync(
      """
      INSERT INTO Timelines VALUES ('t', @p0, 'Tracker', NULL, '2026-12-01');
      INSERT INTO TimelineTags VALUES ('t', '2026-12-01 10:00', '2026-12-01 11:00', 'tag');
      INSERT INTO ServerRoleMembers VALUES ('Administrators', @p0);
      INSERT INTO Teams (TeamId, Name) VALUES (1, 'team');
      INSERT INTO TeamMembers VALUES (1, @p0, 1), (1, @p1, 0);
      INSERT INTO Leaves (UserId) VALUES (@p0);
      INSERT INTO AnnualLeaves (EmployeeId) VALUES (@p0);
      INSERT INTO Notifications (UserId) VALUES (@p0);
      INSERT INTO Assignments (UserId) VALUES (@p0), (@p1);
      INSERT INTO Settings VALUES ('User', @p0, 'Theme', '"dark"');
      """, default, user.UserId, other.UserId);
    // Custom work times are stored in the global settings with one entry per user, and the delete
    // must drop only bob's entry.
    await _server.SetAsync("WorkTimeCustomWorkTime", new[] { new CustomWorkTime(user.UserId, TimeSpan.FromHours(6)), new CustomWorkTime(other.UserId, TimeSpan.FromHours(7)) });
    // bob's screenshot folder, which the delete must remove.
    var screenshots = Directory.CreateDirectory(Path.Combine(_server.DataDir, "screenshots", user.UserId.ToString())).FullName;

    await Users.DeleteAsync(user.UserId, default);
    // Deleting the same id a second time must not throw.
    await Users.DeleteAsync(user.UserId, default);

    Assert.Null(await GetAsync(user.UserId));
    Assert.False(Directory.Exists(screenshots));
    // Only ann's team membership and ann's assignment remain, so the sum of all counts is 2.
    Assert.Equal(2, (await database.QueryAsync(
      """
      SELECT (SELECT COUNT(*) FROM Timelines) + (SELECT COUNT(*) FROM TimelineTags) + (SELECT COUNT(*) FROM ServerRoleMembers WHERE UserId = @p0)
        + (SELECT COUNT(*) FROM TeamMembers) + (SELECT COUNT(*) FROM Leaves) + (SELECT COUNT(*) FROM AnnualLeaves) + (SELECT COUNT(*) FROM Notifications)
        + (SELECT COUNT(*) FROM Assignments) + (SELECT COUNT(*) FROM Settings WHERE Scope = 'User')
      """, r => r.GetInt32(0), default, user.UserId)).Single());
    Assert.Equal(other.UserId, Assert.Single(_server.Get<GlobalAppSettings>().GetSnapshot().GetWorkTimeCustomWorkTime()).UserId);
  }

  [Fact]
  public async Task TheReferencesOfUsersMarkedAsDeletedAreRemoved()
  {
    // bob's row is kept but marked as deleted. The sweep removes that row and his timeline t1, and
    // keeps ann's t2.
    var deleted = await SaveAsync((await AddAsync("bob")).Delete());
    var kept = await AddAsync("ann");
    await _server.Get<SqliteDatabase>().ExecuteAsync("INSERT INTO Timelines VALUES ('t1', @p0, 'Tracker', NULL, '2026-12-01'), ('t2', @p1, 'Tracker', NULL, '2026-12-01')", default, deleted.UserId, kept.UserId);

    await Users.RemoveAllDeletedUserReferencesAsync(default);

    Assert.Null(await GetAsync(deleted.UserId));
    Assert.Equal("t2", Assert.Single(await _server.Get<Oblatix.CyveTor.Shared.Timelines.ITimelineService>().GetTimelinesAsync(default)).TimelineKey);
  }

  [Fact]
  public async Task DuplicateUsernamesAreRenamed()
  {
    // The directory file lists S-2 as the owner of EXAMPLE\bob. This decides who keeps the name
    // once AuthenticationType is Windows.
    WriteDirectory(new { SecurityId = "S-2", Account = @"EXAMPLE\bob" }, new { SecurityId = "S-9", Account = @"EXAMPLE\asmith", DisplayName = "Ann Smith" });
    var first = await AddAsync(@"EXAMPLE\bob", "Windows", "S-1");
    var second = await AddAsync(@"example\BOB", "Windows", "S-2");
    var third = await AddAsync(@"EXAMPLE\bob", "Windows", "S-3");
    await Users.RenameDuplicateUsernames(default);
    // Names are matched without regard to case. The earliest user keeps the name, the next gets
    // _old, and the third gets _old1 because _old is taken.
    Assert.Equal([@"EXAMPLE\bob", @"example\BOB_old", @"EXAMPLE\bob_old1"], [(await GetAsync(first.UserId))!.Username, (await GetAsync(second.UserId))!.Username, (await GetAsync(third.UserId))!.Username]);

    await _server.SetAsync("AuthenticationType", "Windows");
    await SaveAsync((await GetAsync(second.UserId))! with { Username = @"EXAMPLE\bob" });
    // Under Windows authentication the directory entry for S-2 gives the name back to the second
    // user, and the first user now gets _old.
    await Users.RenameDuplicateUsernames(default);
    Assert.Equal(@"EXAMPLE\bob", (await GetAsync(second.UserId))!.Username);
    Assert.Equal(@"EXAMPLE\bob_old", (await GetAsync(first.UserId))!.Username);

    // renamed has key S-8 and Email EXAMPLE\asmith and ends up with the Name asmith@EXAMPLE.
    // duplicate has key S-9, the SID of that account in the directory, and ends up renamed with
    // _DeletedByLdapSync and marked as deleted.
    var renamed = await SaveAsync((await AddAsync("john@EXAMPLE", "Windows", "S-8")) with { Email = @"EXAMPLE\asmith" });
    var duplicate = await AddAsync("asmith@EXAMPLE", "Windows", "S-9");
    await Users.RenameDuplicateUsernamesAsync(default);
    Assert.Equal("asmith@EXAMPLE", (await GetAsync(renamed.UserId))!.Name);
    Assert.Equal(("asmith@EXAMPLE_DeletedByLdapSync", true), ((await GetAsync(duplicate.UserId))!.Name, (await GetAsync(duplicate.UserId))!.IsDeleted));
  }

  [Fact]
  public async Task NamesAreSyncedFromTheDirectory()
  {
    WriteDirectory(new { SecurityId = "S-9", Account = @"EXAMPLE\asmith", DisplayName = "Ann Smith", GivenName = "Ann", Surname = "Smith" });
    await _server.SetAsync("AuthenticationType", "Windows");
    var user = await SaveAsync((await AddAsync("old", "Windows", "S-9")) with { Email = @"EXAMPLE\asmith" });

    // Both variants run on the same user, and the second one starts from the row the first one
    // saved. The directory entry supplies the username, the three names and the provider type.
    await Users.UpdateNamesFromActiveDirectory([user], default);
    await Users.UpdateNamesFromActiveDirectoryAsync([(await GetAsync(user.UserId))!], default);

    var synced = (await GetAsync(user.UserId))!;
    Assert.Equal((@"EXAMPLE\asmith", "Ann Smith", "Ann", "Smith", ServerUserIdentityProviderType.ActiveDirectory),
      (synced.Username, synced.DisplayName, synced.FirstName, synced.LastName, synced.IdentityProviderType));
  }

  [Fact]
  public async Task AllowedOperations()
  {
    // Before seeding, the built-in administrator is the only user.
    var admin = (await _server.Get<IUserDatabase>().GetAllUsersAsync(default)).Single();
    var other = await AddAsync("ann");
    var deactivated = await SaveAsync((await AddAsync("bob", "Windows", "S-1")).Deactivate());
    var current = await AddAsync("carl");
    ServerUser[] users = [current, other, deactivated];

    // The result is keyed by user id. The current user gets the personal operations, another
    // active user the appropriated set, and the deactivated user only Delete while the license
    // blocks activation.
    var rows = await Users.GetAllowedOperationsAsync(current.UserId, users, default);
    Assert.Equal(ServerUserOperation.GetPersonalOperations(), rows[current.UserId]);
    Assert.Equal(ServerUserOperation.GetAppropriatedOperations(true), rows[other.UserId]);
    Assert.Equal([ServerUserOperation.Delete], rows[deactivated.UserId]);
    Assert.False(await Users.CheckAllowedOperationsAsync(deactivated, current.UserId, ServerUserOperation.Activate));

    // With License cleared, Activate is allowed for the deactivated user in both the batch call
    // and the single check.
    await _server.SetAsync("License", new { Name = (string?)null, Key = (string?)null });
    Assert.Contains(ServerUserOperation.Activate, (await Users.GetAllowedOperationsAsync(current.UserId, users, default))[deactivated.UserId]);
    Assert.True(await Users.CheckAllowedOperationsAsync(deactivated, current.UserId, ServerUserOperation.Activate));

    await _server.SetAsync("AuthenticationType", "Windows");
    // Under Windows authentication, ResetPassword is not offered for another user.
    Assert.DoesNotContain(ServerUserOperation.ResetPassword, await _server.Get<IUserService>().GetAllowedOperationsAsync(other, current.UserId));
    // As administrator, another user gets every operation and the deactivated user the deactivated
    // set. As a plain user, the administrator and ann both get the appropriated set for false.
    using (_server.Get<IUserContextScopeFactory>().Create(new UserContext(admin, AuthorizationToken.NotSet, SettingsScopes.User(admin.UserId))))
    {
      var asAdministrator = await _server.Get<IUserService>().GetAllowedOperationsAsync([admin, other, deactivated], admin.UserId);
      Assert.Equal(ServerUserOperation.GetPersonalOperations(), asAdministrator[admin.UserId]);
      Assert.Equal(ServerUserOperation.GetAllOperations(), asAdministrator[other.UserId]);
      Assert.Equal(ServerUserOperation.GetPermissionsForDeactivatedUsers(false), asAdministrator[deactivated.UserId]);
    }
    using (_server.Get<IUserContextScopeFactory>().Create(new UserContext(current, AuthorizationToken.NotSet, SettingsScopes.User(current.UserId))))
    {
      var asUser = await _server.Get<IUserService>().GetAllowedOperationsAsync([admin, other, current], current.UserId);
      Assert.Equal(ServerUserOperation.GetAppropriatedOperations(false), asUser[admin.UserId]);
      Assert.Equal(ServerUserOperation.GetAppropriatedOperations(false), asUser[other.UserId]);
    }
  }
}
