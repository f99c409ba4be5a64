using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Writes the licence into the global client settings, where LicenseReporter reads it back.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task SaveLicenseStatus(LicenseInfo license, CancellationToken cancellationToken)
    {
        // The updater is disposed when the method returns, after the commit.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        // With no stored global client settings a new object is started, and a missing Licensing
        // section is created, so the licence can always be written.
        ClientSettingsDto clientSettings = updater.GetClientSettings().DeserializeGlobal() ?? new ClientSettingsDto();
        clientSettings.Licensing ??= new ClientSettingsLicensingDto();
        clientSettings.Licensing.License = license.FormatKey();

        updater.SetClientSettings(clientSettings);
        await updater.CommitAsync(cancellationToken);
    }
}
