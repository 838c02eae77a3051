/*
 * Immutable team and member records; RemoveMember returns a copy without any of the user's
 * memberships and leaves the original unchanged.
 */
namespace Oblatix.CyveTor.Shared.Teams;

public record TeamMember(int UserId, bool IsManager);

public record Team(int TeamId, string Name, TeamMember[] Members)
{
  public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}
