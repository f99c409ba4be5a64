using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController: Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        return _globalAppSettings.GetSnapshot().GetDeploymentContent();
    }

    [Authorize]
    [HttpGet("checkUser")]
    [SupportedOSPlatform("windows")]
    public async Task<object> CheckUser(
        string clientUsername,
        string? clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // A null or empty username is rejected before any settings or database lookup.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            if (settingsSnapshot.AuthenticationType() == AppSettingsKeys.Authentication.ManicTime)
            {
                // The key is lower-cased, so "Alice" and "alice" look up the same stored user.
                var matchingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(ServerUserType.ManicTime, clientUsername.ToLower()), cancellationToken);
                if (matchingUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // Picks the one match with no LockSecret. If every match has a LockSecret, the
                // result is SlaveNotAuthorized. If several matches lack one, SingleOrDefault
                // throws, and the catch turns that into Invalid.
                var user =
                    matchingUsers.SingleOrDefault(a =>
                        a.LockSecret ==
                        null);
                return user == null ? ClientValidStatus.SlaveNotAuthorized : ClientValidStatus.Valid;
            }
            else
            {
                // "CORP\jdoe" splits into domain "CORP" and user "jdoe". "jdoe" alone, or "a\b\c",
                // does not give exactly two parts and is Invalid.
                var userParts = clientUsername.Split('\\');
                if (userParts.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // With updateClientPassword set, the password from the request is replaced by the
                // server password already stored in the deployment content.
                if (updateClientPassword)
                {
                    var existingDeploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    existingDeploymentContent.AssertNotNull();

                    clientPassword = existingDeploymentContent?.Server?.Password;
                }

                return CheckWindowsUser(userParts[0], userParts[1], clientPassword)
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Invalid;
            }
        }
        catch (Exception ex)
        {
            // Lookup and parsing failures never reach the caller as errors; they are logged with
            // the username and returned as Invalid.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // These headers make the browser save the response as ManicTimeTrackerSettings.json
        // instead of displaying it.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", new StringValues("attachment; filename=ManicTimeTrackerSettings.json"));
        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();

        // A missing Server section is created and attached to deploymentContent, so the URL set
        // below appears in the output.
        var server = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());
        if (server.Url == null)
            server.Url = $"{Request.Scheme}://{Request.Host}";

        deploymentContent._override = "forbid";

        // Null properties are omitted, and names are written in camel case.
        return Json(deploymentContent, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, [MaybeNull] string password)
    {
        // A domain equal to this machine's name, ignoring case, validates against local accounts.
        // On machine WS01, "ws01\bob" uses ContextType.Machine, and any other prefix uses
        // ContextType.Domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            // Only the user part is passed; the domain is already fixed by the context.
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            // Failures such as an unreachable domain return false, and CheckUser reports that as
            // Invalid.
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
