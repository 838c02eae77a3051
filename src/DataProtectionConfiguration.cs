/*
 * On non-Windows hosts, registers ASP.NET Core data protection so keys are stored through the
 * container's FileXmlRepository.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionConfiguration
{
    public static void AddDataProtectionKeyStorage(this IServiceCollection services, IContainer container)
    {
        // On Windows the method returns before registering anything.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services.AddDataProtection()
                .AddKeyManagementOptions(options =>
                 {
                     // The framework does not encrypt key XML itself. FileXmlRepository encrypts
                     // each whole file with XmlAesCodec instead.
                     options.XmlEncryptor = new NullXmlEncryptor();

                     options.XmlRepository = container.Resolve<FileXmlRepository>();
                 });
    }
}
