/*
 * Tests merging a user's timeline into the server tag timeline through the controller service,
 * with the timelines and tags written straight into SQLite. AddTimelineAsync seeds the rows,
 * MergeAsync runs the merge under a user context that holds the given operations, and
 * TagStartsAsync reads tag starts back as clock text so results compare as plain strings. A last
 * test checks that a second lock on a timeline key times out while the first lock is still held.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

public class TimelineTests : IDisposable
{
  private readonly ServerFactory _server = new();

  public void Dispose() => _server.Dispose();

  /// <summary>
  /// Each tagHours entry has the form "HH:MM-HH:MM". Splitting on '-' gives the start and the end,
  /// and each is put after the same day, so "10:00-11:00" becomes a tag from 10:00 to 11:00. The
  /// fourth column of the timeline row stays NULL.
  /// </summary>
  private async Task AddTimelineAsync(string key, int ownerId, string schemaName, params string[] tagHours)
  {
    var database = _server.Get<SqliteDatabase>();
    await database.ExecuteAsync("INSERT INTO Timelines VALUES (@p0, @p1, @p2, NULL, '2026-12-01 00:00:00')", default, key, ownerId, schemaName);
    foreach (var hours in tagHours)
      await database.ExecuteAsync("INSERT INTO TimelineTags VALUES (@p0, @p1, @p2, 'tag')", default, key, "2026-12-01 " + hours.Split('-')[0], "2026-12-01 " + hours.Split('-')[1]);
  }

  /// <summary>
  /// Slicing from index 11 drops the "yyyy-MM-dd " prefix that AddTimelineAsync writes and leaves
  /// "HH:MM". Rows are ordered by start, so the assertions can compare whole arrays.
  /// </summary>
  private Task<string[]> TagStartsAsync(string key) =>
    _server.Get<SqliteDatabase>().QueryAsync("SELECT StartTime FROM TimelineTags WHERE TimelineKey = @p0 ORDER BY StartTime", r => r.GetString(0)[11..], default, key);

  /// <summary>
  /// Resolves the controller service in its own DI scope. The call runs inside a user context for a
  /// ServerUser whose token holds exactly the given operations, with the global settings scope.
  /// Disposing the context ends it when the merge returns or throws.
  /// </summary>
  private async Task MergeAsync(string key, params Operation[] operations)
  {
    using var scope = _server.Services.CreateScope();
    using (_server.Get<IUserContextScopeFactory>().Create(new UserContext(new ServerUser(), new AuthorizationToken(operations.ToHashSet()), SettingsScopes.Global)))
      await scope.ServiceProvider.GetRequiredService<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, default);
  }

  [Fact]
  public async Task ATimelineMergesIntoItsOwnersServerTagTimeline_WithoutOverlappingTags()
  {
    // Owner 1 holds both timelines. The server tag timeline has 10:30-10:45, and "mine" overlaps
    // it with 10:00-11:00 and also has 12:00-13:00.
    await AddTimelineAsync("server-tags", 1, ServerTagTimelineService.ServerTagSchemaName, "10:30-10:45");
    await AddTimelineAsync("mine", 1, "Tracker", "10:00-11:00", "12:00-13:00");

    await MergeAsync("mine", Operation.EditTimelines);

    // The 10:00 tag overlaps 10:30 and is not carried over, while 12:00 is carried over. After the
    // merge the source timeline has no tags and no longer exists.
    Assert.Equal(["10:30", "12:00"], await TagStartsAsync("server-tags"));
    Assert.Empty(await TagStartsAsync("mine"));
    Assert.Null(await _server.Get<ITimelineService>().GetTimelineAsync("mine", default));
  }

  [Fact]
  public async Task MissingTimelines_AMergeIntoItself_AndCallersWithoutEditTimelinesAreRefused()
  {
    await AddTimelineAsync("server-tags", 1, ServerTagTimelineService.ServerTagSchemaName);
    await AddTimelineAsync("other-owner", 2, "Tracker");

    // An unknown key gives NotFoundException. Another owner's timeline and the server tag timeline
    // itself both fail validation. Without EditTimelines the call is not authorized, and the last
    // assertion shows that none of the refused calls removed the timeline.
    await Assert.ThrowsAsync<NotFoundException>(() => MergeAsync("missing", Operation.EditTimelines));
    await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("other-owner", Operation.EditTimelines));
    await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("server-tags", Operation.EditTimelines));
    await Assert.ThrowsAsync<NotAuthorizedException>(() => MergeAsync("other-owner"));
    Assert.NotNull(await _server.Get<ITimelineService>().GetTimelineAsync("other-owner", default));
  }

  [Fact]
  public async Task ALockThatIsNotTakenInTimeFails()
  {
    var locks = _server.Get<TimelineLockService>();
    // The using declaration holds the first lock until the test ends, so the second request on the
    // same key can only wait and fails after 50 ms.
    using var _ = await locks.LockTimelineForUpdateAsync("server-tags", TimeSpan.FromSeconds(1), default);

    await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("server-tags", TimeSpan.FromMilliseconds(50), default));
  }
}
