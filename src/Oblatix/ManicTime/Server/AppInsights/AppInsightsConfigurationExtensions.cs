/*
 * Turns on Application Insights sampling from the bound AppInsightsSamplingSettings when a
 * percentage from 0 to 100 is configured. When exclusions are set, it first adds
 * ExtendedSamplingTelemetryProcessor to the default sink's chain. It then adds the sampling
 * processor, builds the chain and logs the settings it used.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;

        // A null Percentage also fails this pattern, so with no value, or with one such as 150,
        // the chain is left unchanged and nothing is logged.
        if (settings.Percentage is >= 0 and <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null)
            {
                // This is added before UseSampling because processors run in the order they are
                // added, so the sampling step receives items already marked with 100 percent.
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }
            var excludedTelemetryTypes = settings.ExcludedTypes is null ? null : string.Join(",", settings.ExcludedTypes);
            builder.UseSampling(settings.Percentage.Value, excludedTelemetryTypes);
            // Build turns the added processors into the sink's active chain, so it must follow
            // every Use call.
            builder.Build();
            var logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }
        return app;
    }
}
