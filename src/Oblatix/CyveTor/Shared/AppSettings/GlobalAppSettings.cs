namespace Oblatix.CyveTor.Shared.AppSettings;

using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Database;

public interface IGlobalAppSettingsSnapshot
{
  IConfiguration Configuration { get; }

  /// <summary>
  /// The stored value of the key, or the type's default when the key is not set.
  /// </summary>
  T? Get<T>(string key);
}

public record SettingsScope(string Scope, string ScopeId);

public static class SettingsScopes
{
  public static readonly SettingsScope Global = new("Global", "");

  public static SettingsScope User(int userId) => new("User", userId.ToString());
}

/// <summary>
/// The editable settings, kept in the Settings table as JSON values, one row a scope and key.
/// </summary>
public class GlobalAppSettings(SqliteDatabase database, IConfiguration configuration)
{
  public IGlobalAppSettingsSnapshot GetSnapshot() => LoadAsync(SettingsScopes.Global, CancellationToken.None).GetAwaiter().GetResult();

  public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync() => GetUpdaterAsync([SettingsScopes.Global], null, CancellationToken.None);

  /// <summary>
  /// The database holds one tenant, so the default updater is the global scope's.
  /// </summary>
  public Task<GlobalAppSettingsUpdater> GetUpdaterAsync() => GetUpdaterForGlobalScopeAsync();

  public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope> scopes, string? tenantId, CancellationToken cancellationToken) =>
    LoadAsync(scopes.Single(), cancellationToken);

  private async Task<GlobalAppSettingsUpdater> LoadAsync(SettingsScope scope, CancellationToken cancellationToken)
  {
    var rows = await database.QueryAsync("SELECT Key, Value FROM Settings WHERE Scope = @p0 AND ScopeId = @p1",
      r => (Key: r.GetString(0), Value: r.GetString(1)), cancellationToken, scope.Scope, scope.ScopeId).ConfigureAwait(false);
    return new GlobalAppSettingsUpdater(database, configuration, scope, rows.ToDictionary(r => r.Key, r => r.Value));
  }
}

/// <summary>
/// Reads, sets and deletes the keys of one scope; nothing is written before CommitAsync.
/// </summary>
public sealed class GlobalAppSettingsUpdater(SqliteDatabase database, IConfiguration configuration, SettingsScope scope, Dictionary<string, string> values)
  : IGlobalAppSettingsSnapshot, IDisposable
{
  private readonly HashSet<string> _changedKeys = [];

  public IConfiguration Configuration => configuration;

  public T? Get<T>(string key) => values.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

  public string[] GetAllRootKeys() => values.Keys.ToArray();

  public void Set<T>(string key, T value)
  {
    values[key] = JsonConvert.SerializeObject(value);
    _changedKeys.Add(key);
  }

  public void Delete(string key)
  {
    values.Remove(key);
    _changedKeys.Add(key);
  }

  public async Task CommitAsync(CancellationToken cancellationToken = default)
  {
    foreach (var key in _changedKeys)
    {
      await (values.TryGetValue(key, out var json)
        ? database.ExecuteAsync("INSERT OR REPLACE INTO Settings (Scope, ScopeId, Key, Value) VALUES (@p0, @p1, @p2, @p3)", cancellationToken, scope.Scope, scope.ScopeId, key, json)
        : database.ExecuteAsync("DELETE FROM Settings WHERE Scope = @p0 AND ScopeId = @p1 AND Key = @p2", cancellationToken, scope.Scope, scope.ScopeId, key)).ConfigureAwait(false);
    }

    _changedKeys.Clear();
  }

  public void Dispose()
  {
  }
}
