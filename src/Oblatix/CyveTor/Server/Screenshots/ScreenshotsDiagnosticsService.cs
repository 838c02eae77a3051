namespace Oblatix.CyveTor.Server.Screenshots;

using Oblatix.CyveTor.Shared.AppSettings;

public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
  /// <summary>
  /// Deletes {screenshots folder}/{userId} with everything in it; the folder is the settings' Dir,
  /// or {DataDir}/screenshots when that is not set.
  /// </summary>
  public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
  {
    var snapshot = globalAppSettings.GetSnapshot();
    var folder = Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "screenshots"), userId);
    if (Directory.Exists(folder))
      Directory.Delete(folder, true);
    return Task.CompletedTask;
  }
}
