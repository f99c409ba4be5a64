/*
 * Telemetry processor that marks selected items with a sampling percentage of 100, then hands
 * every item on to the next processor. An item is marked when it supports sampling and either is a
 * trace at or above the configured minimum severity or has a CategoryName property that starts
 * with a configured prefix. Items are never dropped here.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling sampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                sampling.SamplingPercentage = 100;
            }
        }
        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel is not null)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // This is a lifted nullable comparison, so a trace with no severity gives false.
                // With a minimum of Warning, Warning, Error and Critical traces are marked, while
                // Information and Verbose traces are not.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }
        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty prefix list, a missing CategoryName or a blank one all leave the item
        // unmarked.
        if (_excludedCategories?.Any() == true)
        {
            if (telemetry is ISupportProperties sp)
            {
                if (sp.Properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Prefix match ignoring case, so "Oblatix" covers
                    // "Oblatix.ManicTime.Server.X"; an empty configured entry matches every
                    // category.
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        return false;
    }
}
