/*
 * Registers one RequestTypeCache per container, so all requests reuse its name-to-type lookups.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Ui;

using Oblatix.CyveTor.Shared.Mediator;

public class UiModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<RequestTypeCache>().SingleInstance();
  }
}
