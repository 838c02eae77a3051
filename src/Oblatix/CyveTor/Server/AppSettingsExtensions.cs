/*
 * Typed getters and setters over the global settings snapshot and updater, covering screenshots
 * settings and deployment content.
 */
namespace Oblatix.CyveTor.Server;

using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// Each method reads or writes one key of the Settings table.
/// </summary>
public static class AppSettingsExtensions
{
  /// <summary>
  /// "CyveTor" unless set; the others are "Windows" and "OpenIdConnect".
  /// </summary>
  public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("AuthenticationType") ?? "CyveTor";

  /// <summary>
  /// When the key is unset, this returns settings built from false, three nulls and false rather
  /// than null.
  /// </summary>
  public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
    settings.Get<ScreenshotsSettings>("ScreenshotsSettings") ?? new ScreenshotsSettings(false, null, null, null, false);

  public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater settings, ScreenshotsSettings screenshotsSettings) =>
    settings.Set("ScreenshotsSettings", screenshotsSettings);

  /// <summary>
  /// Reads the current value through the updater and changes only Enabled in a copy, so the other
  /// screenshot fields are kept.
  /// </summary>
  public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater settings, bool enabled) =>
    settings.SetScreenshotsSettings(settings.GetScreenshotsSettings() with { Enabled = enabled });

  public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("DeploymentContent");
}
