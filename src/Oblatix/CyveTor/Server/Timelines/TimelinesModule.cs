/*
 * Registers the timeline services as single instances; TimelineService resolves through its
 * interfaces, such as ITimelineService, and the single TimelineLockService shares one set of
 * per-key locks.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Timelines;

using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines.Locking;

public class TimelinesModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<TimelineService>().AsImplementedInterfaces().SingleInstance();
    builder.RegisterType<ServerTagTimelineService>().SingleInstance();
    builder.RegisterType<TagImportService>().SingleInstance();
    builder.RegisterType<TimelineLockService>().SingleInstance();
  }
}
