/*
 * Deletes a server user together with everything that refers to it: timelines, server roles,
 * leaves, notifications, annual leaves, team memberships, custom work time, screenshots, per-user
 * app settings and assignments. The first group of deletions runs inside a user context built for
 * the user with no authorization token and a user settings scope, and the rest runs after that
 * context is disposed. Assignment cleanup depends on the multitenancy setting. The user record is
 * deleted last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using User = Oblatix.CyveTor.Shared.Users.ServerUser;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		async Task IUserService.RemoveAllUserReferences(User user, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.RemoveAllUserReferences");

			// The scope is disposed at the end of this block, so only the calls inside it run
			// under the user's context.
			using (_userContextScopeFactory.Create(
				new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))
			))
			{
				await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

				await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

				await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

				await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

				// All annual leaves are loaded and filtered in memory by EmployeeId. ToArray
				// snapshots the matches before any delete, and each delete ignores the caller's
				// cancellation token.
				var allAnnualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
				var annualLeavesToDelete = allAnnualLeaves.Where(annualLeave => annualLeave.EmployeeId == user.UserId).ToArray();
				foreach (var annualLeaveToDelete in annualLeavesToDelete)
				{
					await _annualLeaveDatabase.DeleteAsync(annualLeaveToDelete.Id, CancellationToken.None).ConfigureAwait(false);
				}

				// With multitenancy on, tenant-wide leave types, tag combination lists and every
				// assignment are deleted. With it off, only this user's assignments are removed
				// further down.
				if (_multitenancySettings.Enabled)
				{
					await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
					await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

					using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
					{
						assignmentUpdater.DeleteAll();
						await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}
			
			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			foreach (var team in teams)
			{
				// Teams without the user are skipped, so only teams that change are saved.
				if (!team.Members.Any(e => e.UserId == user.UserId))
				{
					continue;
				}

				await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
			}

			await DeleteCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);

			await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

			// Every root key in the user's settings scope is deleted, then nothing is persisted
			// until CommitAsync.
			using (var userGlobalAppSettings = await _globalAppSettings
				.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken)
				.ConfigureAwait(false))
			{
				var allRootKeys = userGlobalAppSettings.GetAllRootKeys();
				foreach (var key in allRootKeys)
				{
					userGlobalAppSettings.Delete(key);
				}

				userGlobalAppSettings.CollectUserEmailReportGarbage(user.UserId, _logger);
				
				await userGlobalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			if (!_multitenancySettings.Enabled)
			{
				using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
				{
					assignmentUpdater.DeleteRange(entry => entry.UserId == user.UserId);
					await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}

			await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
		}
	}
}
