namespace Oblatix.Autofac.Services.DataSources.SQL;

using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Server.Database;

/// <summary>
/// A parameterized SQL command, run with the token it was made with.
/// </summary>
public record SqlDataSourceCommand(string Sql, object?[] Values, CancellationToken CancellationToken);

public class SqlCallException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>
/// The write commands of the user service, on the server's database.
/// </summary>
public class SqlDataSource(SqliteDatabase database)
{
  public SqlDataSourceCommand ChangeUserEmailCommand(int userId, string email, CancellationToken cancellationToken) =>
    new("UPDATE Users SET Email = @p1 WHERE UserId = @p0", [userId, email], cancellationToken);

  /// <summary>
  /// Removes the user's assignments, team memberships, timelines with their tags and role memberships.
  /// </summary>
  public SqlDataSourceCommand GetRemoveAllUserReferencesCommand(int userId, CancellationToken cancellationToken) =>
    new("""
        DELETE FROM Assignments WHERE UserId = @p0;
        DELETE FROM TeamMembers WHERE UserId = @p0;
        DELETE FROM TimelineTags WHERE TimelineKey IN (SELECT TimelineKey FROM Timelines WHERE OwnerId = @p0);
        DELETE FROM Timelines WHERE OwnerId = @p0;
        DELETE FROM ServerRoleMembers WHERE UserId = @p0
        """, [userId], cancellationToken);

  /// <summary>
  /// Drops the user's entries from the global custom work time list.
  /// </summary>
  public SqlDataSourceCommand GetDeleteCustomWorkTimeSettingsCommand(int userId, CancellationToken cancellationToken) =>
    new("""
        UPDATE Settings SET Value = (SELECT json_group_array(json(value)) FROM json_each(Settings.Value) WHERE value ->> 'UserId' IS NOT @p0)
        WHERE Scope = 'Global' AND Key = 'WorkTimeCustomWorkTime'
        """, [userId], cancellationToken);

  /// <summary>
  /// True when a row changed.
  /// </summary>
  public async Task<bool> ExecuteNonQueryCommandAsync(SqlDataSourceCommand command)
  {
    try
    {
      return await database.ExecuteAsync(command.Sql, command.CancellationToken, command.Values).ConfigureAwait(false) > 0;
    }
    catch (SqliteException e)
    {
      throw new SqlCallException($"SQL command failed: {e.Message}", e);
    }
  }
}
