/*
 * Tests two parts of the UI request pipeline. The first test checks that
 * UiRequestAuthenticationMiddleware authenticates a request only when its named request type needs
 * sign-in. The second checks that results are written as newline-delimited JSON, or as indented
 * JSON by the output formatter. The two records below are the request types that the middleware
 * finds by name.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Shared.Ui;

namespace CyveTor.Server.Tests;

/// <summary>
/// Uses the default UiRequest access, which the first theory case expects to be authenticated.
/// </summary>
[UiRequest]
public record SignedInTestRequest(string Name);

[UiRequest(UiRequestAccess.AllowAnonymous)]
public record AnonymousTestRequest;

public class UiRequestTests
{
  [Theory]
  [InlineData("SignedInTestRequest", true)]
  [InlineData("AnonymousTestRequest", false)]
  [InlineData("UnknownRequest", false)]
  public async Task TheMiddlewareAuthenticatesRequestsThatNeedSignIn(string requestName, bool authenticated)
  {
    using var server = new ServerFactory();
    var response = await server.CreateClient().PostAsJsonAsync("ui-api/login", new { username = "admin", password = ServerFactory.AdminPassword });
    using var scope = server.Services.CreateScope();
    var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
    // Copies only the first name=value pair of the single Set-Cookie header and drops its
    // attributes, so the middleware sees the session cookie the way a browser would send it.
    context.Request.Headers.Cookie = response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    // The route values stand for a POST to the UI requests controller. requestName picks the
    // request type, and both an unknown name and an anonymous type are expected to leave the user
    // unauthenticated.
    context.Request.RouteValues = new RouteValueDictionary { ["controller"] = "UiRequests", ["action"] = "Post", ["requestName"] = requestName };

    bool? seen = null;
    // The next delegate records the authentication state it receives, so seen stays null only if
    // the middleware never calls it.
    await new UiRequestAuthenticationMiddleware(c => { seen = c.User.Identity?.IsAuthenticated; return Task.CompletedTask; }).Invoke(context);

    Assert.Equal(authenticated, seen);
  }

  [Fact]
  public async Task ResultsAreStreamedAsNdJson_AndFormattedIndented()
  {
    static async IAsyncEnumerable<SignedInTestRequest> Items()
    {
      yield return new("a");
      await Task.Yield();
      yield return new("b");
    }
    using var stream = new MemoryStream();
    await Items().WriteToNdJsonStreamAsync(stream);
    // Each item becomes one camel-case JSON object on its own line, ended by \n.
    Assert.Equal("{\"name\":\"a\"}\n{\"name\":\"b\"}\n", Encoding.UTF8.GetString(stream.ToArray()));

    var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
    await UiRequestJsonOutputFormatter.Default.WriteAsync(new OutputFormatterWriteContext(context, (s, e) => new StreamWriter(s, e), typeof(SignedInTestRequest), new SignedInTestRequest("a")));
    // Line endings are normalized so that the two-space indented output compares equal on every
    // platform.
    Assert.Equal("{\n  \"name\": \"a\"\n}", Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()).ReplaceLineEndings("\n"));
  }
}
