/*
 * Deletes all rows of the Notifications table for one user id in a single statement.
 */
namespace Oblatix.CyveTor.Server.Notifications;

using Oblatix.CyveTor.Server.Database;

public class NotificationService(SqliteDatabase database)
{
  public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @p0", cancellationToken, userId);
}
