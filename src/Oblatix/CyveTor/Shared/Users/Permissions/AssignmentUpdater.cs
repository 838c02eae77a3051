/*
 * Loads every assignment row once, lets callers mark rows for deletion by predicate, and removes
 * the marked rows in a single statement on commit. Rows added after CreateAsync are never matched,
 * so create the updater just before deciding what to delete.
 */
namespace Oblatix.CyveTor.Shared.Users.Permissions;

using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Database;

public record AssignmentEntry(int AssignmentId, int UserId);

public class AssignmentUpdaterFactory(SqliteDatabase database)
{
  public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
    new(database, await database.QueryAsync(
      "SELECT AssignmentId, UserId FROM Assignments ORDER BY AssignmentId",
      r => new AssignmentEntry(r.GetInt32(0), r.GetInt32(1)), cancellationToken).ConfigureAwait(false));
}

/// <summary>
/// Works on the rows loaded when it was created; nothing is written before CommitAsync.
/// </summary>
public sealed class AssignmentUpdater(SqliteDatabase database, AssignmentEntry[] entries) : IDisposable
{
  private readonly HashSet<int> _deletedIds = [];

  public void DeleteAll() => DeleteRange(_ => true);

  /// <summary>
  /// Ids gather in a set, so predicates that overlap mark a row only once.
  /// </summary>
  public void DeleteRange(Func<AssignmentEntry, bool> predicate) =>
    _deletedIds.UnionWith(entries.Where(predicate).Select(e => e.AssignmentId));

  /// <summary>
  /// The marked ids are sent as one JSON array that SQLite's json_each expands into rows. With
  /// nothing marked, the array is [] and no row matches.
  /// </summary>
  public Task CommitAsync(CancellationToken cancellationToken) =>
    database.ExecuteAsync(
      "DELETE FROM Assignments WHERE AssignmentId IN (SELECT value FROM json_each(@p0))",
      cancellationToken, JsonConvert.SerializeObject(_deletedIds));

  public void Dispose()
  {
  }
}
