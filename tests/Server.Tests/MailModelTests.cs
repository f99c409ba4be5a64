using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Server.Tests;

public class MailModelTests
{
    [Fact]
    public void AttachmentsListTemplateImagesFirst()
    {
        var chart = new Attachment("chart.png", "image/png", [1, 2, 3]);
        var model = new TeamDailyReportMailModel(
            "Subject", "Title", "", new MailReportPeriod(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 1)),
            new TeamReportDailyMailModel(), new Translation(), [chart, chart]);

        var attachments = model.Attachments;

        // A template image comes first, then the given attachments in their order, duplicates
        // kept.
        Assert.Equal(["placeholder.png", "chart.png", "chart.png"], attachments.Select(a => a.Name));
        // The first four bytes must be the PNG file signature.
        Assert.StartsWith("\x89PNG", new string(attachments[0].Content.Take(4).Select(b => (char)b).ToArray()));
    }
}
