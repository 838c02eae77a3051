/*
 * Tests cookie sign-in for the seeded administrator and how the data-protection keys behind the
 * cookie are stored. The keys are encrypted on disk, can be used by a second server on the same
 * data folder, and are removed when a key file does not decrypt.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CyveTor.Server.Tests;

public class SignInTests
{
  [Fact]
  public async Task InitialAdministratorSignsIn_WrongPasswordAndNoCookieGet401()
  {
    using var server = new ServerFactory();
    var client = server.CreateClient();

    Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("ui-api/login", new { username = "admin", password = "wrong" })).StatusCode);
    Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("ui-api/login", new { username = "nobody", password = "wrong" })).StatusCode);
    Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("ui-api/setup")).StatusCode);
    // The user name matches regardless of case, and a signed-in call to setup then gets 204.
    Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("ui-api/login", new { username = "ADMIN", password = ServerFactory.AdminPassword })).StatusCode);
    Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/setup")).StatusCode);
  }

  [Fact]
  public async Task KeysAreStoredEncrypted_AndTheCookieWorksAfterARestart()
  {
    string cookie;
    string dataDir;
    using (var server = new ServerFactory())
    {
      dataDir = server.DataDir;
      var response = await server.CreateClient().PostAsJsonAsync("ui-api/login", new { username = "admin", password = ServerFactory.AdminPassword });
      // Keeps only the name=value part of the single Set-Cookie header.
      cookie = response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    }

    var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "auth-keys")));
    // A plain XML key file would begin with '<'; the encrypted one must not.
    Assert.NotEqual((byte)'<', File.ReadAllBytes(keyFile)[0]);

    // Same data folder and same cipher settings, so the restarted server can read the old key and
    // accept the cookie.
    using var restarted = new ServerFactory(dataDir);
    var client = restarted.CreateClient();
    client.DefaultRequestHeaders.Add("Cookie", cookie);
    Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/setup")).StatusCode);
  }

  [Fact]
  public async Task AKeyFileThatDoesNotDecryptIsDeleted()
  {
    using var server = new ServerFactory();
    await server.SignInAsync();
    var broken = Path.Combine(server.DataDir, "auth-keys", "broken.xml");
    // Written as plain XML, so the configured cipher cannot decrypt it.
    File.WriteAllText(broken, "<key />");

    // Reading the repository drops the broken file and deletes it, leaving only the key made at
    // sign-in.
    var elements = server.Services.GetRequiredService<IOptions<KeyManagementOptions>>().Value.XmlRepository!.GetAllElements();

    Assert.Single(elements);
    Assert.False(File.Exists(broken));
  }
}
