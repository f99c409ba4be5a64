using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Server.Shell;

public class Startup
{
    private readonly IConfiguration _configuration;

    public Startup(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddApplicationPart(typeof(Startup).Assembly).AddNewtonsoftJson();
        services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddApplicationInsightsTelemetry();
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("AppInsightsSampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        // Registered first, so it wraps static files, authentication and controllers.
        app.Use(AnswerKnownExceptionsAsync);

        // Checked once at startup; PhysicalFileProvider throws for a missing root folder.
        if (Directory.Exists(FileServer.Dir))
        {
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(FileServer.Dir) });
        }

        // Authentication and authorization sit between routing and endpoints so they see the
        // selected endpoint.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());

        app.ConfigureAppInsights();
    }

    /// <summary>
    /// Turns known exceptions into a status code with the message as body. Other exceptions, and
    /// any exception after the response has started, pass on untouched because the filter does not
    /// catch them.
    /// </summary>
    private static async Task AnswerKnownExceptionsAsync(HttpContext context, Func<Task> next)
    {
        try
        {
            await next();
        }
        catch (Exception ex) when (StatusCodeOf(ex) is int statusCode && !context.Response.HasStarted)
        {
            context.Response.StatusCode = statusCode;
            await context.Response.WriteAsync(ex.Message);
        }
    }

    /// <summary>
    /// Null marks an exception type this middleware does not answer.
    /// </summary>
    private static int? StatusCodeOf(Exception ex) => ex switch
    {
        NotFoundException => StatusCodes.Status404NotFound,
        OperationValidationException => StatusCodes.Status400BadRequest,
        OperationNotAuthorizedException => StatusCodes.Status403Forbidden,
        _ => null
    };
}
