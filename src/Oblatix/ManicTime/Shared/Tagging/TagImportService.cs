using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// The target keeps its entries and gains those of the source that it does not have.
    /// </summary>
    Merge
}

public class TagImportService(ServerDatabase database)
{
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken) =>
        database.ExecuteAsync(
            """
            INSERT INTO TagEntries (TimelineKey, StartTime, EndTime, Tags)
            SELECT @target, s.StartTime, s.EndTime, s.Tags FROM TagEntries s
            WHERE s.TimelineKey = @source AND NOT EXISTS (
                SELECT 1 FROM TagEntries t
                WHERE t.TimelineKey = @target AND t.StartTime = s.StartTime AND t.EndTime = s.EndTime AND t.Tags = s.Tags)
            """,
            cancellationToken, ("@target", target.TimelineKey), ("@source", source.TimelineKey));
}
