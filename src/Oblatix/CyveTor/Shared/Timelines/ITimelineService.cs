/*
 * Defines the timeline record and the contract for getting, listing and deleting timelines; User
 * builds a new TimelineUser from OwnerId on each read.
 */
namespace Oblatix.CyveTor.Shared.Timelines;

public record TimelineUser(int Id);

public record Timeline(string TimelineKey, int OwnerId, string SchemaName, string? DisplayName, DateTime UpdatedUtcTime)
{
  public TimelineUser User => new(OwnerId);
}

public interface ITimelineService
{
  Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

  Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

  /// <summary>
  /// Removes the timeline and its tags.
  /// </summary>
  Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken);
}
