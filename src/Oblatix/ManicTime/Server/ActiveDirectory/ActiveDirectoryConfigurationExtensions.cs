/*
 * Only on Windows, registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi;
 * on other systems the builder is returned without that registration.
 */
using System;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
        }

        return builder;
    }
}
