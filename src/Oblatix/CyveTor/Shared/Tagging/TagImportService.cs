/*
 * Copies tag intervals from one timeline into another with a single INSERT … SELECT, leaving out
 * each source interval that overlaps any interval the target already holds.
 */
namespace Oblatix.CyveTor.Shared.Tagging;

using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Shared.Timelines;

public enum TagMode
{
  /// <summary>
  /// A tag that overlaps one the target already has stays out.
  /// </summary>
  DoNotOverwrite
}

public class TagImportService(SqliteDatabase database)
{
  /// <summary>
  /// Overlap is strict: with target 10–20, source 15–25 is skipped, while 20–30 is copied because
  /// 20 &lt; 20 fails.
  /// </summary>
  public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken) =>
    database.ExecuteAsync(
      """
      INSERT INTO TimelineTags (TimelineKey, StartTime, EndTime, Tags)
      SELECT @p0, s.StartTime, s.EndTime, s.Tags FROM TimelineTags s
      WHERE s.TimelineKey = @p1
        AND NOT EXISTS (SELECT 1 FROM TimelineTags t WHERE t.TimelineKey = @p0 AND t.StartTime < s.EndTime AND s.StartTime < t.EndTime)
      """,
      cancellationToken, target.TimelineKey, source.TimelineKey);
}
