/*
 * Registers WindowsActiveDirectoryApi as the single shared IActiveDirectoryApi, but only on
 * Windows.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        // On other systems the builder is returned with nothing added.
        if (OperatingSystem.IsWindows())
        {
            builder
                    .RegisterType<WindowsActiveDirectoryApi>()
                    .As<IActiveDirectoryApi>()
                    .SingleInstance();
        }

        return builder;
    }
}
