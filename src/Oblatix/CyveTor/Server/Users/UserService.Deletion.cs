using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Server.Analytics;
using Oblatix.CyveTor.Server.Captures;
using Oblatix.CyveTor.Server.Localization;
using Oblatix.CyveTor.Server.Multitenancy;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Analytics;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Captures;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Settings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
  public partial class UserService : IUserService
  {
    /// <summary>
    /// Returns null when no stored user matches the type and key; otherwise returns the saved
    /// deactivated copy, not the passed instance.
    /// </summary>
    /// <param name="serverUser">The server user to deactivate. Cannot be null.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
      var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery
        .All
        .WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
      if (existingUser == null) return null;
      return await _userDatabase.SaveAsync(existingUser.Deactivate(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the user record, then removes what refers to it. Does nothing for an unknown id or a
    /// user already marked deleted, so repeating the call is harmless.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
      using var _ = Profiler.Task("UserService.Delete");
      var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new []{userId}), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
      if (user == null || user.Deleted) return;
      // The deleted state is saved before references are removed, so if removal fails part way, a
      // repeat call returns early at the check above and does not retry it.
      user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
      await ((IUserService)this).RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches every timeline and filters by owner here, so cost grows with the total timeline
    /// count, not just this user's timelines.
    /// </summary>
    /// <param name="userId">The ID of the user in database.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
      var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(timeline => timeline.User.Id == userId);
      foreach (var timeline in timelines)
      {
        await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
      var globalSettings = _globalAppSettings.GetSnapshot();
      // With OpenID Connect and multitenancy enabled the settings come from the default updater;
      // otherwise the global-scope updater is used. Both branches remove the same entries.
      if (globalSettings.AuthenticationType() == "OpenIdConnect" && globalSettings.MultitenancyEnabled())
      {
        using var globalUpdater = await _globalAppSettings.GetUpdaterAsync();
        var customWorkTimes = globalUpdater.GetWorkTimeCustomWorkTime();
        // The entries to remove are copied to an array so RemoveRange does not modify the list while
        // it is being enumerated.
        var settingsToRemove = customWorkTimes.Where(settings => settings.UserId == userId).ToArray();
        // Commits only when something was removed, so a user with no custom work time leaves
        // settings untouched.
        if (settingsToRemove.Any())
        {
          customWorkTimes.RemoveRange(settingsToRemove);
          globalUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
          await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
      }
      else
      {
        using var globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
        var customWorkTimes = globalUpdater.GetWorkTimeCustomWorkTime();
        var settingsToRemove = customWorkTimes.Where(settings => settings.UserId == userId).ToArray();
        if (settingsToRemove.Any())
        {
          customWorkTimes.RemoveRange(settingsToRemove);
          globalUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
          await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
      }
    }
  }
}
