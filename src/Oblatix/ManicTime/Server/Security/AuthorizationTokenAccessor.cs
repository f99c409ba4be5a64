using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The token of the current user context, else of the signed-in user of the request: a user in the
/// server role Administrators holds every operation, other users none.
/// </summary>
public class AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token => UserContext.Current?.Token ?? FromPrincipal(httpContextAccessor.HttpContext?.User);

    private static AuthorizationToken FromPrincipal(ClaimsPrincipal? principal)
    {
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return AuthorizationToken.NotSet;
        }

        return new AuthorizationToken(principal.IsInRole(ServerRoleDatabase.Administrators) ? Enum.GetValues<Operation>() : []);
    }
}
