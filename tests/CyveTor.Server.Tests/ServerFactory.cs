/*
 * Starts the real Program in memory on a fresh temporary data folder, or on a given one so that a
 * second instance can reopen the same data. It injects the data-protection cipher and an initial
 * administrator through settings. Tests add their own settings, sign in through the login API to
 * get a client that carries the cookie, add local users and write global app settings.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Tests;

/// <summary>
/// The server as the start builds it, on a data folder of its own.
/// </summary>
public class ServerFactory(string? dataDir = null) : WebApplicationFactory<Program>
{
  public const string AdminPassword = "admin-secret";

  public string DataDir { get; } = dataDir ?? Directory.CreateTempSubdirectory("cyvetor-").FullName;

  public Dictionary<string, string> Settings { get; } = [];

  protected override void ConfigureWebHost(IWebHostBuilder builder)
  {
    builder.UseSetting("DataDir", DataDir);
    builder.UseSetting("DataProtection:Key", "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f");
    builder.UseSetting("DataProtection:Iv", "0f0e0d0c0b0a09080706050403020100");
    builder.UseSetting("Administrator:Username", "Admin");
    builder.UseSetting("Administrator:Password", AdminPassword);
    // Test settings are applied last, so they override the defaults above.
    foreach (var (key, value) in Settings)
      builder.UseSetting(key, value);
  }

  public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

  public async Task<HttpClient> SignInAsync(string username = "admin", string password = AdminPassword)
  {
    var client = CreateClient();
    (await client.PostAsJsonAsync("ui-api/login", new { username, password })).EnsureSuccessStatusCode();
    return client;
  }

  /// <summary>
  /// A local account in no role but the default one.
  /// </summary>
  public Task<ServerUser> AddUserAsync(string username, string password = "user-secret") =>
    Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("CyveTor", username, username, username) with { Password = Get<PasswordHasher>().HashPassword(password) }, default);

  public async Task SetAsync<T>(string key, T value)
  {
    // The updater writes only when CommitAsync runs, and it is disposed afterwards.
    using var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
    updater.Set(key, value);
    await updater.CommitAsync();
  }
}
