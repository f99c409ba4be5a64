using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new AutofacConfigurator(appSettings, startupArguments);
}

/// <summary>
/// Builds the server's one root container.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
{
    public IServiceProvider Configure()
    {
        // Declared before Build so the WebHost factory below can capture it; it is assigned once
        // the container is built.
        IContainer? container = null;
        var builder = new ContainerBuilder();
        // Registers IServiceProvider and the scope factory for the classes that take them.
        builder.Populate([]);

        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        // A settings snapshot per lifetime scope, so everything resolved in one scope sees the
        // same settings, taken when first resolved there.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
        // Logs go only to the file logger provider.
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddProvider(new FileLoggerProvider(null)))).As<ILoggerFactory>();
        // Open generic: ILogger<T> for any T, built from the ILoggerFactory registered above.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterInstance(TimeProvider.System);

        builder.RegisterModule<CacheRegistrationModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterActiveDirectory();

        // Startup services start in this order: the database first.
        builder.RegisterTypes(
                typeof(StorageConfigurationStartupService),
                typeof(ScreenshotStorageConfigurationService))
            .As<IStartupService>().SingleInstance();

        // Each type is one shared instance, resolvable by its own type and by every interface it
        // implements.
        builder.RegisterTypes(
                typeof(StartupServiceController),
                typeof(ServerDatabase),
                typeof(LicenseReporter),
                typeof(LicenseWriter),
                typeof(XmlElementRepository),
                typeof(UserDatabase),
                typeof(UserContextScopeFactory),
                typeof(ServerRoleDatabase),
                typeof(TimelineService),
                typeof(ServerTagTimelineService),
                typeof(TagImportService),
                typeof(TimelineLockService),
                typeof(ErrorHelper),
                typeof(TeamDatabase),
                typeof(LeaveService),
                typeof(LeaveTypeDatabase),
                typeof(NotificationService),
                typeof(AnnualLeaveDatabase),
                typeof(TagCombinationListDatabase),
                typeof(MultitenancySettings),
                typeof(AssignmentUpdaterFactory),
                typeof(ScreenshotsDiagnosticsService),
                typeof(UserService))
            .AsSelf().AsImplementedInterfaces().SingleInstance();

        // container! is read only when IWebHost is first resolved, which can happen only after
        // Build has assigned it.
        builder.Register(c => new WebHost(container!, c.Resolve<GlobalAppSettings>(), c.Resolve<StartupServiceController>()))
            .As<IWebHost>().SingleInstance();

        container = builder.Build();
        // Services are resolved from this root container for the lifetime of the server.
        return new AutofacServiceProvider(container);
    }
}
