namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

/// <summary>
/// The team's activity for the day, as the daily report mail shows it.
/// </summary>
public record TeamReportDailyMailModel;
