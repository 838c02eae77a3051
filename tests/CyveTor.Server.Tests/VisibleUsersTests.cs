/*
 * Tests which users VisibleUsersChecker returns for the current user, depending on the ViewUsers
 * operation, team manager status, an explicit id list and multitenancy. VisibleAsync resolves the
 * checker in a new scope under a user context that holds exactly the given operations. It returns
 * the ids in the order the checker gives them.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

public class VisibleUsersTests
{
  private static async Task<int[]> VisibleAsync(ServerFactory server, ServerUser current, int[]? userIds, params Operation[] operations)
  {
    using var scope = server.Services.CreateScope();
    using var context = server.Get<IUserContextScopeFactory>().Create(new UserContext(current, new AuthorizationToken(operations.ToHashSet()), SettingsScopes.User(current.UserId)));
    return (await scope.ServiceProvider.GetRequiredService<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(userIds)).Select(u => u.UserId).ToArray();
  }

  [Theory]
  [InlineData(false)]
  [InlineData(true)]
  public async Task UsersSeeAllWithViewUsers_TheirTeamAsManagers_ElseThemselves_AndOnlyThemselvesUnderMultitenancy(bool multitenancy)
  {
    // The bool is written into the setting as "True" or "False".
    using var server = new ServerFactory { Settings = { ["Multitenancy:Enabled"] = multitenancy.ToString() } };
    var users = server.Get<IUserDatabase>();
    var admin = (await users.GetAllUsersAsync(default)).Single().UserId;
    var manager = await users.SaveAsync(ServerUser.CreateNew("CyveTor", "manager", "manager", "Manager"), default);
    var member = (await users.SaveAsync(ServerUser.CreateNew("CyveTor", "member", "member", "Member"), default)).UserId;
    // Id 0 is passed for the new team, and the true flag marks manager as the team's manager.
    await server.Get<TeamDatabase>().SaveAsync(new Team(0, "team", [new TeamMember(manager.UserId, true), new TeamMember(member, false)]), default);
    var asMember = (await users.GetUsersAsync(default, member)).Single();

    if (multitenancy)
    {
      // Under multitenancy the manager sees only themselves, even with ViewUsers.
      Assert.Equal([manager.UserId], await VisibleAsync(server, manager, null, Operation.ViewUsers));
      return;
    }

    // With ViewUsers the manager sees all three users, and without it only the team. A given id
    // list is filtered, which drops admin. A plain member sees only themselves, and an empty list
    // yields nobody, unlike null, which applies no list.
    Assert.Equal([admin, manager.UserId, member], await VisibleAsync(server, manager, null, Operation.ViewUsers));
    Assert.Equal([manager.UserId, member], await VisibleAsync(server, manager, null));
    Assert.Equal([member], await VisibleAsync(server, manager, [admin, member]));
    Assert.Equal([member], await VisibleAsync(server, asMember, null));
    Assert.Empty(await VisibleAsync(server, asMember, []));
  }
}
