using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user that the current work is done for; set for a block with IUserContextScopeFactory.
/// </summary>
public class UserContext(ServerUser user, AuthorizationToken token, SettingsScope scope)
{
    internal static readonly AsyncLocal<UserContext?> CurrentContext = new AsyncLocal<UserContext?>();

    public static UserContext? Current => CurrentContext.Value;

    public ServerUser User { get; } = user;
    public AuthorizationToken Token { get; } = token;
    public SettingsScope Scope { get; } = scope;
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext context);
}

/// <summary>
/// Makes a context current until the returned scope is disposed, then restores the one before.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory
{
    public IDisposable Create(UserContext context)
    {
        var scope = new Scope(UserContext.CurrentContext.Value);
        UserContext.CurrentContext.Value = context;
        return scope;
    }

    private sealed class Scope(UserContext? previous) : IDisposable
    {
        public void Dispose() => UserContext.CurrentContext.Value = previous;
    }
}
