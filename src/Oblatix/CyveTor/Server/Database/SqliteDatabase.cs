namespace Oblatix.CyveTor.Server.Database;

using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The server's one SQLite database, {DataDir}/cyvetor.db. Values are passed as the parameters
/// @p0, @p1, ... in the order given.
/// </summary>
public class SqliteDatabase(IConfiguration configuration)
{
  private readonly string _connectionString = new SqliteConnectionStringBuilder
  {
    DataSource = Path.Combine(configuration.DataDir(), "cyvetor.db")
  }.ToString();

  public SqliteConnection Open()
  {
    var connection = new SqliteConnection(_connectionString);
    connection.Open();
    return connection;
  }

  public static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params object?[] values)
  {
    var command = connection.CreateCommand();
    command.CommandText = sql;
    for (var i = 0; i < values.Length; i++)
      command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
    return command;
  }

  public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params object?[] values)
  {
    await using var connection = Open();
    await using var command = CreateCommand(connection, sql, values);
    return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
  }

  public async Task<T[]> QueryAsync<T>(string sql, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, params object?[] values)
  {
    await using var connection = Open();
    await using var command = CreateCommand(connection, sql, values);
    await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
    var rows = new List<T>();
    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
      rows.Add(read(reader));
    return rows.ToArray();
  }

  /// <summary>
  /// Applies the embedded schema; every statement in it is idempotent, so it runs at every start.
  /// </summary>
  public async Task ApplySchemaAsync()
  {
    await using var stream = typeof(SqliteDatabase).Assembly.GetManifestResourceStream(typeof(SqliteDatabase).Namespace + ".schema.sql")!;
    using var reader = new StreamReader(stream);
    await ExecuteAsync(await reader.ReadToEndAsync().ConfigureAwait(false), CancellationToken.None).ConfigureAwait(false);
  }
}

public static class SqliteDataReaderExtensions
{
  /// <summary>
  /// Reads a column by name; NULL gives the type's default.
  /// </summary>
  public static T? Get<T>(this SqliteDataReader reader, string name)
  {
    var ordinal = reader.GetOrdinal(name);
    return reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);
  }
}
