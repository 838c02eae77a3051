/*
 * For each request, when the NameIdentifier claim parses as an int and that user exists, loads the
 * operations of the user's roles and runs the rest of the pipeline inside a UserContext scope;
 * otherwise the request continues with no context.
 */
namespace Oblatix.CyveTor.Server.Security;

using System.Security.Claims;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Opens the user context of a signed-in request: its user, the operations of its roles and its
/// settings scope.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
  public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
  {
    if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) &&
        (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), context.RequestAborted).ConfigureAwait(false)).SingleOrDefault() is { } user)
    {
      var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(userId, context.RequestAborted).ConfigureAwait(false));
      using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(userId))))
        await next(context).ConfigureAwait(false);
      // Returns here so the pipeline is not run a second time below.
      return;
    }

    await next(context).ConfigureAwait(false);
  }
}
