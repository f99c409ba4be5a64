using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists, in the table TagCombinationLists; one database holds one tenant.
/// </summary>
public class TagCombinationListDatabase(ServerDatabase database)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM TagCombinationLists", cancellationToken);
}
