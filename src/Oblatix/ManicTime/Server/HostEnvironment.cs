namespace Oblatix.ManicTime.Server;

public enum HostEnvironmentType
{
    Console,
    WindowsService
}

public static class HostEnvironment
{
    /// <summary>
    /// Console unless set otherwise; one value for the whole process.
    /// </summary>
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Console;
}
