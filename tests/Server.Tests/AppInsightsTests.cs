using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.AppInsights;
using Server.Shell;

namespace Server.Tests;

public class AppInsightsTests
{
    [Fact]
    public void ServerEnablesSamplingFromItsConfiguration()
    {
        // A double underscore maps to the section separator, so this sets
        // AppInsightsSampling:Percentage. It is cleared in finally because tests share the process
        // environment.
        Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", "25");
        try
        {
            using var server = TestServer.Start();
            Assert.Contains("""Sampling enabled: {"Percentage":25.0,""", server.Log);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", null);
        }
    }

    /// <summary>
    /// Starts a web host on Startup with the given configuration and gives its telemetry processors.
    /// </summary>
    private static Type[] ProcessorsAfterStartup(Dictionary<string, string?> settings)
    {
        // Port 0 lets the OS pick a free port; the host is disposed when this method returns.
        using var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(settings))
            .ConfigureWebHostDefaults(web => web.UseStartup<Startup>().UseUrls("http://127.0.0.1:0"))
            .Build();
        host.Start();

        return host.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType()).ToArray();
    }

    [Fact]
    public void ExtendedProcessorRunsBeforeTheSamplerOnlyWhenExclusionsAreSet()
    {
        var withExclusions = ProcessorsAfterStartup(new() { ["AppInsightsSampling:Percentage"] = "25", ["AppInsightsSampling:ExcludedCategories:0"] = "Oblatix" });
        int extended = Array.IndexOf(withExclusions, typeof(ExtendedSamplingTelemetryProcessor));
        // IndexOf gives -1 for a missing processor, which fails the lower bound, so this checks
        // both that it exists and that it comes before the sampler.
        Assert.InRange(extended, 0, Array.IndexOf(withExclusions, typeof(SamplingTelemetryProcessor)) - 1);

        var percentageOnly = ProcessorsAfterStartup(new() { ["AppInsightsSampling:Percentage"] = "25" });
        Assert.Contains(typeof(SamplingTelemetryProcessor), percentageOnly);
        Assert.DoesNotContain(typeof(ExtendedSamplingTelemetryProcessor), percentageOnly);

        // With 120 the percentage is out of range and neither processor is added, exclusions or
        // not.
        var outOfRange = ProcessorsAfterStartup(new() { ["AppInsightsSampling:Percentage"] = "120", ["AppInsightsSampling:ExcludedCategories:0"] = "Oblatix" });
        Assert.DoesNotContain(typeof(SamplingTelemetryProcessor), outOfRange);
        Assert.DoesNotContain(typeof(ExtendedSamplingTelemetryProcessor), outOfRange);
    }

    /// <summary>
    /// Records what reaches the end of the chain, so each case can check the item was passed on
    /// exactly once.
    /// </summary>
    private sealed class Recorder : ITelemetryProcessor
    {
        public readonly List<ITelemetry> Items = new();

        public void Process(ITelemetry item) => Items.Add(item);
    }

    private static double? Process(ITelemetry telemetry, string[]? excludedCategories, SeverityLevel? minSeverity)
    {
        var next = new Recorder();
        new ExtendedSamplingTelemetryProcessor(next, excludedCategories, minSeverity).Process(telemetry);
        Assert.Same(telemetry, Assert.Single(next.Items));
        // Null means no sampling percentage was set, or the item does not support sampling.
        return (telemetry as ISupportSampling)?.SamplingPercentage;
    }

    private static RequestTelemetry Request(string category) => new RequestTelemetry { Properties = { ["CategoryName"] = category } };

    [Fact]
    public void TracesAtOrAboveTheLevelAreFullySampled()
    {
        // A severity at or above the minimum forces 100 percent; a lower severity and non-trace
        // items stay unset.
        Assert.Equal(100, Process(new TraceTelemetry("t", SeverityLevel.Error), null, SeverityLevel.Warning));
        Assert.Equal(100, Process(new TraceTelemetry("t", SeverityLevel.Warning), null, SeverityLevel.Warning));
        Assert.Null(Process(new TraceTelemetry("t", SeverityLevel.Information), null, SeverityLevel.Warning));
        Assert.Null(Process(new RequestTelemetry(), null, SeverityLevel.Verbose));
    }

    [Fact]
    public void ExcludedCategoriesMatchByPrefixIgnoringCase()
    {
        Assert.Equal(100, Process(Request("Oblatix.Server.X"), ["oblatix"], null));
        Assert.Null(Process(Request("Microsoft.AspNetCore"), ["oblatix"], null));
        // An empty prefix matches nothing, although every string starts with an empty string.
        Assert.Null(Process(Request(" "), [""], null));
        Assert.Null(Process(Request("Oblatix.Server.X"), [], null));
    }

    [Fact]
    public void TelemetryWithoutSamplingPassesUnchanged()
    {
        var metric = new MetricTelemetry("m", 1) { Properties = { ["CategoryName"] = "Oblatix" } };
        // Metrics pass on unchanged even with a matching category and the lowest severity.
        Assert.Null(Process(metric, ["Oblatix"], SeverityLevel.Verbose));
    }
}
