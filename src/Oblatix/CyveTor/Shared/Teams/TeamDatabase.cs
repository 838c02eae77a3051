/*
 * Loads and saves teams with their members. GetAllAsync groups all membership rows by team before
 * reading the teams, and SaveAsync upserts the team row, then replaces its member list from JSON.
 */
namespace Oblatix.CyveTor.Shared.Teams;

using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Database;

public class TeamDatabase(SqliteDatabase database)
{
  public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
  {
    var members = (await database.QueryAsync(
      "SELECT TeamId, UserId, IsManager FROM TeamMembers ORDER BY UserId",
      r => (TeamId: r.GetInt32(0), Member: new TeamMember(r.GetInt32(1), r.GetBoolean(2))), cancellationToken).ConfigureAwait(false))
      .ToLookup(m => m.TeamId, m => m.Member);
    // A team with no membership rows gets an empty array, since the lookup yields an empty group
    // for a missing key.
    return await database.QueryAsync(
      "SELECT TeamId, Name FROM Teams ORDER BY TeamId",
      r => new Team(r.GetInt32(0), r.GetString(1), members[r.GetInt32(0)].ToArray()), cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// A TeamId of 0 inserts a new team; the saved copy carries its id.
  /// </summary>
  public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
  {
    // NULLIF turns an id of 0 into NULL for a new row; an existing id updates only the name, and
    // RETURNING gives back the stored id.
    var teamId = (await database.QueryAsync(
      """
      INSERT INTO Teams (TeamId, Name) VALUES (NULLIF(@p0, 0), @p1)
      ON CONFLICT (TeamId) DO UPDATE SET Name = excluded.Name
      RETURNING TeamId
      """,
      r => r.GetInt32(0), cancellationToken, team.TeamId, team.Name).ConfigureAwait(false)).Single();
    // Deleting before inserting makes the stored list match exactly; an empty Members array
    // serializes to [] and leaves the team with no members.
    await database.ExecuteAsync(
      """
      DELETE FROM TeamMembers WHERE TeamId = @p0;
      INSERT INTO TeamMembers (TeamId, UserId, IsManager)
      SELECT @p0, value ->> 'UserId', value ->> 'IsManager' FROM json_each(@p1)
      """,
      cancellationToken, teamId, JsonConvert.SerializeObject(team.Members)).ConfigureAwait(false);
    // The copy carries the stored id, and its members are unchanged.
    return team with { TeamId = teamId };
  }
}
