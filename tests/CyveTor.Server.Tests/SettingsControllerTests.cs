/*
 * Drives the license, screenshots and tracker-setup endpoints through a signed-in HTTP client. It
 * checks both the JSON they return and who may call them. The administrator from ServerFactory can
 * read and change everything, while a plain local user gets 403 or empty answers. Global settings
 * written through ServerFactory.SetAsync stand in for states that have no endpoint, such as the
 * authentication type.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace CyveTor.Server.Tests;

/// <summary>
/// The license, screenshots settings and tracker setup endpoints.
/// </summary>
public class SettingsControllerTests
{
  [Fact]
  public async Task License_TrialIsSavedAndShown_AMadeUpKeyIsInvalid()
  {
    using var server = new ServerFactory();
    var client = await server.SignInAsync();
    // A fresh server has no license saved, which the endpoint shows as 204 No Content.
    Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);

    (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
    var trial = JObject.Parse(await client.GetStringAsync("ui-api/license"));
    Assert.Equal("trial", (string?)trial["licenseType"]);
    // A trial license is shown with a quantity of 5 and no name.
    Assert.Equal(5, (int?)trial["quantity"]);
    Assert.Null((string?)trial["licenseName"]);

    // The license-key component refuses every key, so the check reports Invalid, and saving that
    // key afterwards leaves nothing to show.
    Assert.Equal("Invalid", (string?)JObject.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=Someone&licenseKey=ABCD-EFGH"))["errorMessage"]);

    (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Someone", licenseKey = "ABCD-EFGH" })).EnsureSuccessStatusCode();
    Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);
  }

  [Fact]
  public async Task License_CallersWithoutEditSettingsGetNothing()
  {
    using var server = new ServerFactory();
    await server.AddUserAsync("user");
    // A license setting exists with a null name and key. Even so, a user without the settings
    // right gets 204, no check error, and 403 on save.
    await server.SetAsync("License", new { Name = (string?)null, Key = (string?)null });
    var client = await server.SignInAsync("user", "user-secret");

    Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);
    Assert.Null((string?)JObject.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]);
    Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
  }

  [Fact]
  public async Task ScreenshotsSettings_AreSavedAndShown_AndDisablingKeepsTheFolder()
  {
    using var server = new ServerFactory();
    var client = await server.SignInAsync();

    (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=7", null)).EnsureSuccessStatusCode();
    Assert.Equal("""{"enabled":true,"dir":"/shots","keepDays":7}""", await client.GetStringAsync("ui-api/screenshotsSettings"));

    (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false&path=/other&isPathDefault=false", null)).EnsureSuccessStatusCode();
    // Disabling with another path keeps the earlier folder and days; the new path is not stored.
    Assert.Equal("""{"enabled":false,"dir":"/shots","keepDays":7}""", await client.GetStringAsync("ui-api/screenshotsSettings"));

    await server.AddUserAsync("user");
    Assert.Equal(HttpStatusCode.Forbidden, (await (await server.SignInAsync("user", "user-secret")).GetAsync("ui-api/screenshotsSettings")).StatusCode);
  }

  [Fact]
  public async Task ScreenshotsSettings_UnderOpenIdConnectHideTheFolderAndIgnoreSaves()
  {
    using var server = new ServerFactory();
    var client = await server.SignInAsync();
    (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=7", null)).EnsureSuccessStatusCode();
    // Once OpenIdConnect is the authentication type, the save that disables screenshots is
    // accepted but changes nothing. The folder and days are then shown as null.
    await server.SetAsync("AuthenticationType", "OpenIdConnect");

    (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false&path=/other&isPathDefault=false", null)).EnsureSuccessStatusCode();

    Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", await client.GetStringAsync("ui-api/screenshotsSettings"));
  }

  [Fact]
  public async Task Setup_DownloadsTrackerSettingsWithTheServerUrl_AndShowsNoPassword()
  {
    using var server = new ServerFactory();
    var client = await server.SignInAsync();

    var response = await client.PostAsync("ui-api/setup", null);
    Assert.Equal("attachment; filename=CyveTorTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString());
    var settings = JObject.Parse(await response.Content.ReadAsStringAsync());
    Assert.Equal("http://localhost", (string?)settings["server"]!["url"]);
    // With nothing configured, the downloaded file carries the request's own server address and an
    // _override value of forbid.
    Assert.Equal("forbid", (string?)settings["_override"]);

    await server.SetAsync("DeploymentContent", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://tracker", Password = "p" } });
    // A stored tracker password is left out of the GET answer, while POST uses the stored URL.
    Assert.Null((string?)JObject.Parse(await client.GetStringAsync("ui-api/setup"))["server"]!["password"]);
    Assert.Equal("https://tracker", (string?)JObject.Parse(await (await client.PostAsync("ui-api/setup", null)).Content.ReadAsStringAsync())["server"]!["url"]);
  }

  [Fact]
  public async Task Setup_CheckUser()
  {
    using var server = new ServerFactory();
    // The lock secret makes this account count as invalid in the check below.
    await server.Get<Oblatix.CyveTor.Shared.Users.IUserDatabase>().SaveAsync((await server.AddUserAsync("locked")) with { LockSecret = "s" }, default);
    var client = await server.SignInAsync();
    async Task<string> CheckAsync(string username) => await client.GetStringAsync("ui-api/setup/checkUser?clientPassword=p&updateClientPassword=true&clientUsername=" + Uri.EscapeDataString(username));

    // Answers are JSON strings: the unlocked administrator is valid, the locked user is invalid
    // and an unknown name does not exist.
    Assert.Equal("\"IsValid\"", await CheckAsync("Admin"));
    Assert.Equal("\"Invalid\"", await CheckAsync("locked"));
    Assert.Equal("\"NotExists\"", await CheckAsync("nobody"));
    await server.AddUserAsync("user");
    Assert.Equal(HttpStatusCode.Forbidden, (await (await server.SignInAsync("user", "user-secret")).GetAsync("ui-api/setup/checkUser?clientPassword=user-secret&updateClientPassword=true&clientUsername=user")).StatusCode);

    // Under Windows authentication, local accounts no longer pass, with or without a domain
    // prefix.
    await server.SetAsync("AuthenticationType", "Windows");
    Assert.Equal("\"Invalid\"", await CheckAsync("admin"));
    Assert.Equal("\"Invalid\"", await CheckAsync(@"DOMAIN\admin"));
  }
}
