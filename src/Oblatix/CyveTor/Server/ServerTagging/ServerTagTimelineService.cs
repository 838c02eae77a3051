namespace Oblatix.CyveTor.Server.ServerTagging;

using Oblatix.CyveTor.Shared.Timelines;

public class ServerTagTimelineService(ITimelineService timelineService)
{
  public const string ServerTagSchemaName = "ServerTags";

  /// <summary>
  /// The timeline the user owns with the server-tag schema, or null.
  /// </summary>
  public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
    (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
      .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == ServerTagSchemaName);
}
