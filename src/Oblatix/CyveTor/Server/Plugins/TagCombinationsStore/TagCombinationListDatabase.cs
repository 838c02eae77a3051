/*
 * Empties the TagCombinationLists table; the delete has no filter, so every row is removed.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

using Oblatix.CyveTor.Server.Database;

public class TagCombinationListDatabase(SqliteDatabase database)
{
  public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
    database.ExecuteAsync("DELETE FROM TagCombinationLists", cancellationToken);
}
