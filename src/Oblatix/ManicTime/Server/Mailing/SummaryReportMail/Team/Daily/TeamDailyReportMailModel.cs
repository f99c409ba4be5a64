using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily;

/// <summary>
///     Represents the data model for a daily team report email, including report subject, title, subtitle, reporting
///     period, team activity metrics, translated text, and any additional attachments.
/// </summary>
/// <param name="Subject">The subject line of the email report. Must not be null or empty.</param>
/// <param name="Title">The main title displayed in the email report. Must not be null or empty.</param>
/// <param name="Subtitle">The subtitle or secondary heading for the report. May be null or empty.</param>
/// <param name="Period">The reporting period covered by the email report.</param>
/// <param name="TeamReport">
///     The daily team report model containing aggregated activity and productivity metrics. Cannot be
///     null.
/// </param>
/// <param name="Translation">The translation object used for localizing email report content. Must not be null.</param>
/// <param name="AdditionAttachments">An array of additional file attachments to include with the email report.</param>
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "We actually use all of those in end.")]
public record TeamDailyReportMailModel(
    string Subject,
    string Title,
    string Subtitle,
    MailReportPeriod Period,
    TeamReportDailyMailModel TeamReport,
    Translation Translation,
    Attachment[] AdditionAttachments
) : IMailTemplateViewModel
{
    /// <summary>Gets the name of the mail template used to render this report.</summary>
    public string TemplateName => "TeamReportDailyMailMjml";

    /// <summary>
    ///     Enumerates all attachments associated with this object, including template images and any additional
    ///     attachments.
    /// </summary>
    /// <remarks>Iteration will return template images first, followed by the contents of
    /// AdditionAttachments. This method does not perform error handling for missing or invalid attachments; callers should
    /// validate AdditionAttachments as needed.</remarks>
    /// <returns>An enumerable collection of Attachment objects that represent all available attachments for this instance. If no
    /// template images or additional attachments exist, the collection will be empty.</returns>
    private IEnumerable<Attachment> GetAllAttachments()
    {
        // This iterator body runs only when enumerated, and Attachments enumerates it in full on
        // every read. Each read therefore requests the template images again and builds a new
        // list. Any exception raised here surfaces when Attachments is read, not when the record
        // is constructed.
        foreach (Attachment attachment in MailAttachmentHelper.GetTemplateImages())
        {
            yield return attachment;
        }

        // A null AdditionAttachments throws NullReferenceException here, at the moment Attachments
        // is read, while an empty array adds nothing. Entries pass through as given, duplicates
        // included, and always come after every template image.
        foreach (Attachment attachment in AdditionAttachments)
        {
            yield return attachment;
        }
    }

    /// <summary>Gets all inline template images and additional attachments associated with this instance.</summary>
    public IReadOnlyList<Attachment> Attachments => [.. GetAllAttachments()];
}
