/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source timeline.
 * The method checks EditTimelines rights, loads the source timeline and the owner's server tag
 * timeline, and rejects a missing timeline or an attempt to merge a timeline into itself. It then
 * takes two update locks one after the other: first on the target while tags are imported in merge
 * mode, then on the source while it is deleted. The two locks are never held at the same time.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Server.ServerTagging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesControllerService
	{
		private readonly ITimelineService _timelineService;
		private readonly ServerTagTimelineService _serverTagTimelineService;
		private readonly TagImportService _tagImportService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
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

			// This lookup uses CancellationToken.None, so cancellation is first honoured at the
			// server tag timeline lookup.
			var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
			if (sourceTimeline == null)
				throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

			// Load server tag timeline without locking
			var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

			if (serverTagTimeline == null)
				throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

			// Without this check, the tags would be imported into the same timeline and that
			// timeline would then be deleted.
			if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
				throw new OperationValidationException("Cannot merge same timeline!");

			// Each lock waits at most ten seconds, and both locks use the same timeout.
			var serverTimeout = TimeSpan.FromSeconds(10);
			using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, serverTimeout, cancellationToken).ConfigureAwait(false))
			{
				await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken).ConfigureAwait(false);
			}

			// The source lock is taken only after the target lock is released. If deletion fails
			// here, the tags imported above stay in the server tag timeline.
			using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, serverTimeout, cancellationToken).ConfigureAwait(false))
			{
				// Delete source timeline
				await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
