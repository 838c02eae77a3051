/*
 * Reads every AnnualLeaves row, ordered by Id, as AnnualLeave records, or deletes one row by Id.
 * Each call opens its own connection through SqliteDatabase.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

using Oblatix.CyveTor.Server.Database;

public class AnnualLeaveDatabase(SqliteDatabase database)
{
  public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
    database.QueryAsync(
      "SELECT Id, EmployeeId FROM AnnualLeaves ORDER BY Id",
      r => new AnnualLeave(r.GetInt32(0), r.GetInt32(1)), cancellationToken);

  public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM AnnualLeaves WHERE Id = @p0", cancellationToken, id);
}
