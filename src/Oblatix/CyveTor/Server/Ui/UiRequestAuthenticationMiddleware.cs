/*
 * Middleware that, for requests routed to the UiRequests controller's Post action, looks up the
 * named request type and runs authentication with the default authorization policy unless the
 * type's attribute allows anonymous access. It discards the result, never rejects the request, and
 * always passes control on. Route values exist only once routing has run, so it must be placed
 * after routing.
 */
namespace Oblatix.CyveTor.Server.Ui;

using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
  private readonly RequestDelegate _next = next;

  public async Task Invoke(HttpContext context)
  {
    if (GetUiRequestName(context.GetRouteData()) is { } requestName)
      await AuthenticateUiRequestAsync(context, requestName);

    await _next.Invoke(context);
  }

  private static string? GetUiRequestName(RouteData routeData)
  {
    if (routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post")
    {
      if (routeData.Values["requestName"] is string requestName)
        return requestName;
    }

    return null;
  }

  private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
  {
    var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
    // Unknown request names, types without the attribute and AllowAnonymous types are skipped;
    // attributes on base classes are ignored because inherit is false.
    if (requestType?.GetCustomAttribute<UiRequestAttribute>(false) is { Access: not UiRequestAccess.AllowAnonymous } requestAttribute)
    {
      var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
      var policy = await policyProvider.GetDefaultPolicyAsync();

      var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
      // A failed authentication does not stop the pipeline here.
      _ = await policyEvaluator.AuthenticateAsync(policy, context);
    }
  }
}
