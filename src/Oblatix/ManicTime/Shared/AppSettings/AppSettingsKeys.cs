namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Root keys in Settings.json. Renaming one leaves values saved under the old name unread.
/// </summary>
public static class AppSettingsKeys
{
    public const string Url = "Url";
    public const string MinActivityDate = "MinActivityDate";
    public const string AuthenticationType = "AuthenticationType";
    public const string Screenshots = "Screenshots";
    public const string DeploymentContent = "DeploymentContent";
    public const string ClientSettings = "ClientSettings";
    public const string Multitenancy = "Multitenancy";

    /// <summary>
    /// Values of AuthenticationType; ManicTime applies when the key is unset.
    /// </summary>
    public static class Authentication
    {
        public const string ManicTime = "ManicTime";
        public const string OpenIdConnect = "OpenIdConnect";
    }
}
