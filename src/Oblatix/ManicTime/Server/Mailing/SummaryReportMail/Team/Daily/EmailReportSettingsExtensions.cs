using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily;

public static class EmailReportSettingsExtensions
{
    /// <summary>
    /// The user ids that get the email reports, kept in the global settings.
    /// </summary>
    public const string RecipientsKey = "EmailReportRecipients";

    /// <summary>
    /// Drops the user from the email report recipients; written when the updater commits.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        int[] recipients = updater.Get<int[]>(RecipientsKey) ?? [];
        if (recipients.Contains(userId))
        {
            updater.Set(RecipientsKey, recipients.Where(id => id != userId).ToArray(), SettingsScope.Global);
            logger.LogInformation("User {UserId} removed from the email report recipients at {Time:u}", userId, timeProvider.GetUtcNow());
        }
    }
}
