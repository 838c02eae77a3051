/*
 * Decides which users the current user may see. A null id list means every user and an empty list
 * yields nothing. Under multitenancy only the current user is ever visible. Otherwise users are
 * loaded from the user database and returned in full when the token grants ViewUsers, or narrowed
 * to the current user plus the team members for whom the current user holds ViewUsers.
 */
namespace Oblatix.CyveTor.Server.Users.Filtering;

using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

public class VisibleUsersChecker(
  IAuthorizationTokenAccessor authorizationTokenAccessor,
  IUserAccessor userAccessor,
  IUserDatabase userDatabase,
  IMultitenancySettings multitenancySettings,
  TeamMembersChecker teamMembersChecker)
{
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
  private readonly IUserAccessor _userAccessor = userAccessor;
  private readonly IUserDatabase _userDatabase = userDatabase;
  private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
  private readonly TeamMembersChecker _teamMembersChecker = teamMembersChecker;

  public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
  {
    return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
  }

  public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
  {
    // Checked first so an empty filter costs no query; null skips this test and means no filter.
    if (userIdsToCheck?.Length == 0)
      return [];

    if (_multitenancySettings.Enabled)
      return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? [_userAccessor.User] : [];

    // Optimization. If we're checking only the current user, we don't need to fetch all users.
    if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
      return [_userAccessor.User];

    var users = userIdsToCheck == null
      ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
      : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

    if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
      return users;

    var teamMembers = await _teamMembersChecker
      .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
      .ConfigureAwait(false);

    // The current user is appended so they stay visible without being on a team; with ids [3, 7],
    // current user 3 and team member 7, both are kept.
    var returnUserIds = teamMembers
      .Select(a => a.UserId)
      .Append(_userAccessor.User.UserId)
      .ToHashSet();

    // Where keeps the order in which the database returned the users.
    return users
      .Where(a => returnUserIds.Contains(a.UserId))
      .ToArray();
  }
}
