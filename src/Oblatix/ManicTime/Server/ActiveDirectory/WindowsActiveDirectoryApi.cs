using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// Access to Active Directory; nothing calls members yet.
/// </summary>
public interface IActiveDirectoryApi
{
}

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
