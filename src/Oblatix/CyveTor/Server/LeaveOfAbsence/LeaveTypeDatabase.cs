/*
 * Empties the LeaveTypes table; the statement has no filter, so every row is removed.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

using Oblatix.CyveTor.Server.Database;

public class LeaveTypeDatabase(SqliteDatabase database)
{
  public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM LeaveTypes", cancellationToken);
}
