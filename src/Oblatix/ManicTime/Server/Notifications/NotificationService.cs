using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Users' notifications, in the table Notifications.
/// </summary>
public class NotificationService(ServerDatabase database)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @userId", cancellationToken, ("@userId", userId));
}
