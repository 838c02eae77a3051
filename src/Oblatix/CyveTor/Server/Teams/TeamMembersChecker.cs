namespace Oblatix.CyveTor.Server.Teams;

using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
  /// <summary>
  /// The other members of the teams the current user manages, each user once. Managers may do any
  /// operation to their members, so the operation does not narrow the result.
  /// </summary>
  public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
  {
    var userId = userAccessor.User.UserId;
    var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    return teams
      .Where(t => t.Members.Any(m => m.UserId == userId && m.IsManager))
      .SelectMany(t => t.Members)
      .Where(m => m.UserId != userId)
      .DistinctBy(m => m.UserId)
      .ToArray();
  }
}
