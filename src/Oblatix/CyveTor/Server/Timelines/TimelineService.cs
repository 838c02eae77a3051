/*
 * Reads and deletes Timelines rows through SqliteDatabase, turning each row into a Timeline with
 * the one Read mapper; deleting also drops the timeline's TimelineTags rows and logs the reason
 * and environment.
 */
namespace Oblatix.CyveTor.Server.Timelines;

using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Shared.Timelines;

public class TimelineService(SqliteDatabase database, ILogger<TimelineService> logger) : ITimelineService
{
  /// <summary>
  /// Null when no row has the key; SingleOrDefault throws if more than one row does.
  /// </summary>
  public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
    (await database.QueryAsync("SELECT * FROM Timelines WHERE TimelineKey = @p0", Read, cancellationToken, timelineKey).ConfigureAwait(false)).SingleOrDefault();

  public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
    database.QueryAsync("SELECT * FROM Timelines", Read, cancellationToken);

  public async Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken)
  {
    await database.ExecuteAsync("DELETE FROM TimelineTags WHERE TimelineKey = @p0; DELETE FROM Timelines WHERE TimelineKey = @p0", cancellationToken, timelineKey).ConfigureAwait(false);
    logger.LogInformation("Timeline {TimelineKey} deleted ({Reason}, environment {SystemEnvironment})", timelineKey, reason, systemEnvironment);
  }

  /// <summary>
  /// Columns are read by name, so the column order of SELECT * does not matter.
  /// </summary>
  private static Timeline Read(SqliteDataReader r) =>
    new(r.Get<string>("TimelineKey")!, r.Get<int>("OwnerId"), r.Get<string>("SchemaName")!, r.Get<string>("DisplayName"), r.Get<DateTime>("UpdatedUtcTime"));
}
