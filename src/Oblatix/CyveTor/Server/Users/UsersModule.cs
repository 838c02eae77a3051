/*
 * Registers the services behind the user service in Autofac. Almost all of them are single
 * instances shared by the whole container; VisibleUsersChecker and TeamMembersChecker are instead
 * created once per lifetime scope. The IWindowsUserFinder implementation is picked once, while the
 * container is built, by the operating system the process runs on.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Users;

using Oblatix.Autofac.Services.DataSources.SQL;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Permissions;

/// <summary>
/// The user service and the services it calls; off Windows the directory is the stand-in.
/// </summary>
public class UsersModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    // One UserService instance answers both for itself and for IUserService.
    builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
    builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
    builder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
    builder.RegisterType<RoleService>().SingleInstance();
    builder.RegisterType<SqlDataSource>().SingleInstance();
    builder.RegisterType<TeamDatabase>().SingleInstance();
    builder.RegisterType<LeaveService>().SingleInstance();
    builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
    builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
    builder.RegisterType<NotificationService>().SingleInstance();
    builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
    builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
    builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
    builder.RegisterType<TokenGenerator>().SingleInstance();
    // MultitenancySettings reads configuration on each access of Enabled, so even a single
    // instance returns whatever configuration holds at that moment.
    builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
    if (OperatingSystem.IsWindows())
      builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    else
      builder.RegisterType<WindowsDirectoryStandIn>().As<IWindowsUserFinder>().SingleInstance();
  }
}
