using Autofac;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// Sign-in with local accounts: their passwords, their roles and the user context of each request.
/// The start adds the cookie authentication itself.
/// </summary>
public class CyveTorAuthenticationModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<PasswordHasher>().SingleInstance();
    builder.RegisterType<UserDatabase>().AsImplementedInterfaces().SingleInstance();
    builder.RegisterType<ServerRoleDatabase>().SingleInstance();
    builder.RegisterType<UserContextScopeFactory>().AsImplementedInterfaces().SingleInstance();
  }
}
