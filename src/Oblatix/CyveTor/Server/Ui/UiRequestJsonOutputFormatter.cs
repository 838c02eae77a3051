/*
 * Holds one shared System.Text.Json output formatter built from the default UI request serializer
 * options.
 */
namespace Oblatix.CyveTor.Server.Ui;

using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;

public static class UiRequestJsonOutputFormatter
{
  public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
}
