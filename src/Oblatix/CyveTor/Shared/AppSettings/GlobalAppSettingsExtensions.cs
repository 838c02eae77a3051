namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Settings that come from configuration rather than from the Settings table.
/// </summary>
public static class GlobalAppSettingsExtensions
{
  public static string DataDir(this IConfiguration configuration) => configuration["DataDir"] ?? "data";

  public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Configuration.DataDir();
}
