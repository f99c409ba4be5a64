using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// HTTP Basic sign-in against the users table: the user name is the user's key, the password is
/// checked against its stored hash. The user's server roles become role claims.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    PasswordHasher passwordHasher)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // No header, another scheme or no credentials gives NoResult, so other schemes may still
        // authenticate the request instead of it failing.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
            || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        string[] credentials;
        try
        {
            // Split at the first colon only, so a password may contain colons: "ann:a:b" gives
            // user "ann" and password "a:b".
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            // Only invalid Base64 fails here; invalid UTF-8 bytes do not throw but decode to
            // replacement characters.
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        // Without a colon there is no password and no user can match. The user name is lower-cased
        // before the lookup.
        ServerUser[] users = credentials.Length != 2
            ? []
            : await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(ServerUserType.ManicTime, credentials[0].ToLower()), Context.RequestAborted);
        // If several users share the key, the first whose stored hash verifies is taken. A user
        // without a password hash can never sign in here.
        ServerUser? user = users.FirstOrDefault(u => u.PasswordHash != null && passwordHasher.VerifyPassword(credentials[1], u.PasswordHash));
        if (user == null)
        {
            return AuthenticateResult.Fail("Invalid user name or password.");
        }

        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            new Claim(ClaimTypes.Name, user.UserKey)
        };
        // Each server role becomes a role claim; AuthorizationTokenAccessor looks for
        // Administrators among them.
        foreach (string role in await serverRoleDatabase.GetRolesOfUserAsync(user.UserId, Context.RequestAborted))
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Makes browsers ask for Basic credentials when the request is answered with 401.
        Response.Headers.WWWAuthenticate = "Basic realm=\"Server\"";
        return base.HandleChallengeAsync(properties);
    }
}
