/*
 * Registers the SQLite database and the global settings as single instances, plus a settings
 * snapshot.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Database;

using Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Storage and the settings kept in it.
/// </summary>
public class DatabaseModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<SqliteDatabase>().SingleInstance();
    builder.RegisterType<GlobalAppSettings>().SingleInstance();
    // Each lifetime scope gets one snapshot, taken when it is first resolved there.
    builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
  }
}
