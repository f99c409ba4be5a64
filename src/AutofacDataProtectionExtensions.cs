/*
 * Registers ASP.NET Core data protection on non-Windows systems, keeping keys in an
 * XmlElementRepository resolved from a separate Autofac container; on Windows it registers
 * nothing.
 */
using Autofac;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class AutofacDataProtectionExtensions
{
    public static void AddAutofacDataProtection(
        this IServiceCollection services,
        IContainer containerForKeyRepository)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services.AddDataProtection()
            .AddKeyManagementOptions((options) => // prevent auto persist to the file system
            {
                // NullXmlEncryptor writes key XML to the repository without encrypting it.
                options.XmlEncryptor = new NullXmlEncryptor();
                // Resolution happens when the options are built, not at registration, so the
                // container must still be undisposed then.
                options.XmlRepository = containerForKeyRepository.Resolve<XmlElementRepository>();
            });
    }
}
