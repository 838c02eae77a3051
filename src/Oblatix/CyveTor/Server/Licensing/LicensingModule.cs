/*
 * Registers the license checker, resolver and writer, each as one shared instance for the whole
 * container.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Licensing;


public class LicensingModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<LicenseChecker>().SingleInstance();
    builder.RegisterType<LicenseResolver>().SingleInstance();
    builder.RegisterType<LicenseWriter>().SingleInstance();
  }
}
