/*
 * Deletes every row of the Leaves table that belongs to one user id, in a single statement.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

using Oblatix.CyveTor.Server.Database;

public class LeaveService(SqliteDatabase database)
{
  public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM Leaves WHERE UserId = @p0", cancellationToken, userId);
}
