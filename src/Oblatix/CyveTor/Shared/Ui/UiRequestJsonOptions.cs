/*
 * Shared System.Text.Json options with web defaults, camelCase names and case-insensitive reading;
 * the two sets differ only in indentation.
 */
namespace Oblatix.CyveTor.Shared.Ui;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public static class UiRequestJsonOptions
{
  public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver(), WriteIndented = true };

  public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
}
