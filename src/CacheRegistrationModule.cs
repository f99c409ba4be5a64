/*
 * Registers SettingsLoader, and DefaultSharedService as ISharedService, with Autofac, each as a
 * single shared instance per container.
 */
using Autofac;

internal class CacheRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SettingsLoader>().SingleInstance();
        builder.RegisterType<DefaultSharedService>().As<ISharedService>().SingleInstance();
    }
}
