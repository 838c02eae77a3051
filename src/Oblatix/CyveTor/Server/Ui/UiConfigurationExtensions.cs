/*
 * Adds the middleware that authenticates UI request routes to the application's request pipeline.
 */
namespace Oblatix.CyveTor.Server.Ui;

using Microsoft.AspNetCore.Builder;

public static class UiConfigurationExtensions
{
  public static IApplicationBuilder UseUi(this IApplicationBuilder app)
  {
    return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
  }
}
