using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// A user's server tag timeline is the user's timeline whose schema is "ServerTags".
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(ownerId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(timeline => timeline.Schema.Type.Name == SchemaName);
}
