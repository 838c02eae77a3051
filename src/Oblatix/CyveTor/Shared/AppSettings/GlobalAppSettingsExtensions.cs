/*
 * Adds typed accessors over configuration and the settings store. Configuration values are read
 * straight from IConfiguration, while stored lists go as JSON through a snapshot or updater, where
 * writes stay staged until CommitAsync.
 */
namespace Oblatix.CyveTor.Shared.AppSettings;

public record CustomWorkTime(int UserId, TimeSpan DailyWorkTime);

public record EmailReport(int UserId, int[] RecipientUserIds);

public static class GlobalAppSettingsExtensions
{
  /// <summary>
  /// Without a DataDir value the relative path "data" is used.
  /// </summary>
  public static string DataDir(this IConfiguration configuration) => configuration["DataDir"] ?? "data";

  public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Configuration.DataDir();

  public static bool MultitenancyEnabled(this IConfiguration configuration) => configuration.GetValue<bool>("Multitenancy:Enabled");

  public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Configuration.MultitenancyEnabled();

  /// <summary>
  /// A missing key yields a new empty list, which is not stored until it is set.
  /// </summary>
  public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
    settings.Get<List<CustomWorkTime>>("WorkTimeCustomWorkTime") ?? [];

  public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater settings, List<CustomWorkTime> customWorkTimes) =>
    settings.Set("WorkTimeCustomWorkTime", customWorkTimes);

  /// <summary>
  /// Drops the email reports that belong to the user or are sent to the user.
  /// </summary>
  public static void CollectUserEmailReportGarbage(this GlobalAppSettingsUpdater settings, int userId, ILogger logger)
  {
    var reports = settings.Get<List<EmailReport>>("EmailReports");
    // RemoveAll returns the number removed, and at zero nothing is set, so the key is not marked
    // changed. For example, with reports by users 3 (to 5) and 4 (to 7) and userId 5, one report
    // is removed and the other is set back.
    if (reports == null || reports.RemoveAll(r => r.UserId == userId || r.RecipientUserIds.Contains(userId)) == 0)
      return;

    settings.Set("EmailReports", reports);
    logger.LogInformation("Email reports of user {UserId} removed", userId);
  }
}
