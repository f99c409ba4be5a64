using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// The settings file that a client is set up from.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public string? _override { get; set; }
}

/// <summary>
/// The client settings as they are stored in the global settings.
/// </summary>
public record StoredClientSettings(JObject? Global)
{
    public ClientSettingsDto? DeserializeGlobal() => Global?.ToObject<ClientSettingsDto>();
}

public enum ClientValidStatus
{
    Invalid,
    SlaveNotAuthorized,
    Valid
}
