namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new SystemInfo();

    public string ApplicationVersionString { get; } = MainAssembly.Current.GetName().Version?.ToString() ?? "0.0.0.0";
}
