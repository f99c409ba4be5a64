namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

public static class TimelineDiagnosticsExtensions
{
    /// <summary>
    /// The name of the device the timeline comes from; empty for a timeline of no device.
    /// </summary>
    public static string GetDeviceDisplayName(this Timeline timeline) => timeline.DeviceName ?? string.Empty;
}
