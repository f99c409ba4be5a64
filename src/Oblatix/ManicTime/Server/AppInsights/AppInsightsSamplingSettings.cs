/*
 * Sampling options: the percentage kept, telemetry types left unsampled, and categories or trace
 * severities marked for full sampling.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    public string?[]? ExcludedTypes { get; set; }
    public string[]? ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
