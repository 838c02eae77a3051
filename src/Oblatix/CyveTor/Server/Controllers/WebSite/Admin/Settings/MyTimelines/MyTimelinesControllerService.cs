/*
 * Merges one of a user's timelines into that user's server tag timeline and then deletes the
 * source. The caller needs EditTimelines rights. The code loads the source, looks up its owner's
 * server tag timeline, and imports the tags under a lock on that target. Only after that does it
 * delete the source under a separate lock. Each lock waits up to ten seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, cancellationToken).ConfigureAwait(false);
            // An unknown key throws NotFoundException. A missing server tag timeline, or an
            // attempt to merge a timeline into itself, throws OperationValidationException
            // instead.
            if (sourceTimeline == null)
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

            // Without this check, the tag timeline would import from itself and then be deleted,
            // losing the timeline that should have received the tags.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
                throw new OperationValidationException("Cannot merge same timeline!");

            // The two locks are taken one after the other and are never held together. Each using
            // block releases its lock before the next step starts, so the import has finished
            // before the source is deleted.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.DoNotOverwrite,
                    cancellationToken).ConfigureAwait(false);

            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline",
                    systemEnvironment: null, cancellationToken).ConfigureAwait(false);
        }
    }
}
