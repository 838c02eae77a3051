/*
 * Serializes any value, null included, to Newtonsoft.Json text with the given formatting and
 * settings.
 */
namespace Oblatix.CyveTor.Shared;

using Newtonsoft.Json;

public static class JsonExtensions
{
  public static string ToJson(this object? value, Formatting formatting, JsonSerializerSettings? settings) =>
    JsonConvert.SerializeObject(value, formatting, settings);
}
