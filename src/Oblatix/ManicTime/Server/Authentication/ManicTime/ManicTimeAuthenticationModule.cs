using Autofac;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Registers the sign-in parts; the Basic scheme itself is added by Startup.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One shared instance each; the token accessor reads the current request through
        // HttpContextAccessor, so a single instance serves every request.
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    }
}
