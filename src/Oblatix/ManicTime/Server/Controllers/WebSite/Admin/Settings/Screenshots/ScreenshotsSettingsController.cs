/*
 * Reads and saves the screenshot settings under ui-api/screenshotsSettings, and both actions
 * require the EditScreenshotsSettings operation on the caller's token. The GET reads a global
 * settings snapshot and leaves out the directory and retention days when authentication is OpenID
 * Connect. The POST opens a global-scope updater, writes either the full settings or only the
 * enabled flag, and commits. Under OpenID Connect the POST saves nothing.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController: Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // One snapshot serves both the authentication check and the settings read, so both come
        // from the same state.
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = settingsSnapshot.GetScreenshotsSettings();

        // Under OpenID Connect only Enabled is filled, so Dir and KeepDays reach the client as
        // null.
        return settingsSnapshot.AuthenticationType() != AppSettingsKeys.Authentication.OpenIdConnect
            ? new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            }
            : new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
            };
    }

    [HttpPost("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string? path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Here the authentication type comes from the injected snapshot, not from a fresh
        // GetSnapshot call. Under OpenID Connect the request returns without writing.
        if (_appSettingsSnapshot.AuthenticationType() != AppSettingsKeys.Authentication.OpenIdConnect)
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // When isPathDefault is true, the path is stored as null whatever the client sent.
                // For example, isPathDefault=true with path "D:\shots" stores null.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(
                    screenshotsEnabled,
                    isPathDefault ? null : path,
                    null,
                    daysLimitValue,
                    true
                ));
                // Nothing is persisted until CommitAsync runs. The using disposes the updater
                // afterward.
                await updater.CommitAsync();
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // Disabling writes only the enabled flag, so the stored directory and retention
                // days are kept for a later re-enable.
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync();
            }
        }
    }
}
