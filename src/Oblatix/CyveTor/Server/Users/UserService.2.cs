using Autofac;
using Autofac.Features.Indexed;
using Oblatix.Autofac.Services.DataSources.SQL;
using Oblatix.Autofac.Services.Extensions.Core;
using Oblatix.CyveTor.Server.Models.Report.Common;
using Oblatix.CyveTor.Server.Services.ActiveDirectory;
using Oblatix.CyveTor.Server.Services.SettingsAccess;
using Oblatix.CyveTor.Shared.Users;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users
{
	/// <summary>
	/// Provides methods for managing user accounts and related operations, including user retrieval, creation, updates,
	/// role management, and license enforcement.
	/// </summary>
	public partial class UserService : IUserService
	{
		/// <summary>Assigns or updates the primary team of a user.</summary>
		/// <param name="userId">The user's ID in the database.</param>
		/// <param name="primaryTeamId">The team's ID in the database, or <c>null</c> if no primary team is to be set.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>The updated user from the database, or <c>null</c> if not found.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
		{
			var command = _databaseWriteDataSource.GetSetPrimaryTeamCommand(userId, primaryTeamId, cancellationToken);

			var updateResult = await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);

			// A failed update yields null rather than throwing. The user is re-read from the
			// database, so the returned object reflects the stored state.
			return updateResult
				? await GetUserByIdFromDatabaseAsync(userId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
				: default;
		}

		/// <summary>Prompts password resetting process for user.</summary>
		/// <param name="cyveTorUser">User whose password will be reset.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.GetForgetPasswordCommand(cyveTorUser, cancellationToken);

			var resetResult = await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);

			// For Active Directory users this returns null even when the command succeeded.
			// Callers cannot tell a reset that was applied from one that failed.
			return (resetResult && !cyveTorUser.IsActiveDirectoryUser)
				? await GetUserByIdFromDatabaseAsync(cyveTorUser.Id!.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
				: default;
		}

		/// <summary>Prompts password resetting with new password for given user.</summary>
		/// <param name="cyveTorUser">User whose password to reset.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.GetResetPasswordCommand(cyveTorUser, cancellationToken);

			var resetResult = await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);

			// As with ForgetPasswordAsync, a successful reset for an Active Directory user still
			// yields null. Id must be set, or the null-forgiving Value access throws.
			return (resetResult && !cyveTorUser.IsActiveDirectoryUser)
				? await GetUserByIdFromDatabaseAsync(cyveTorUser.Id!.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
				: default;
		}

		/// <summary>Prompts hard password resetting with new password for given user.</summary>
		/// <param name="cyveTorUser">User whose password to reset.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.GetResetPasswordHardCommand(cyveTorUser, cancellationToken);

			var resetResult = await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);

			// This is the same null-on-Active-Directory rule as the other reset methods. Id must
			// be set.
			return (resetResult && !cyveTorUser.IsActiveDirectoryUser)
				? await GetUserByIdFromDatabaseAsync(cyveTorUser.Id!.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
				: default;
		}

		/// <summary>Asynchronously changes the email address associated with the specified user.</summary>
		/// <param name="userId">The unique identifier of the user whose email address will be updated.</param>
		/// <param name="email">The new email address to assign to the user.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A task that represents the asynchronous operation of changing the user's email address.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.ChangeUserEmailCommand(userId, email, cancellationToken);

			// The command's success flag is ignored, so an unknown user ID or a failed update goes
			// unreported.
			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Removes all expired password reset entries from the database.</summary>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			// The command decides which reset entries count as expired. This method passes no
			// cutoff of its own.
			var command = _databaseWriteDataSource.GetRemoveAllExpiredPasswordResetsCommand(cancellationToken: cancellationToken);

			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Asynchronously records the most recent mail error for the specified user.</summary>
		/// <param name="userId">The unique identifier of the user for whom to set the mail error message.</param>
		/// <param name="mailError">The error message describing the most recent mail delivery failure for the user.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.GetSetUserMailErrorCommand(userId, mailError, cancellationToken);

			// As with the e-mail change, the result is ignored, and an update that fails silently
			// is not surfaced.
			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Deactivates the specified user and removes all references to them from the database.</summary>
		/// <param name="serverUser">The server user to deactivate. Cannot be null.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
		{
			var command = _databaseWriteDataSource.GetDeactivateUserCommand(serverUser.Id!.Value, cancellationToken);

			var updateResult = await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);

			// A null return means the user was deactivated. Getting the same instance back means
			// the update reported failure, and no references were removed.
			if (updateResult is false)
				return serverUser;

			// References are removed only after the deactivation update succeeds. If this second
			// command throws, the user stays deactivated with references left in place.
			await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

			// This returns null on success. Callers should treat a non-null result as "not
			// deactivated".
			return default;
		}

		/// <summary>Updates the user's name from Active Directory.</summary>
		/// <param name="user">User to update name in database.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		/// <exception cref="global::Oblatix.Autofac.Services.DataSources.SQL.SqlCallException">An exception was thrown when calling the SQL query.</exception>
		[SupportedOSPlatform("windows")]
		private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
		{
			// The directory object is created per call and disposed at the end of the method. It
			// is not reused.
			using var activeDirectory = _activeDirectory.Value;

			// The lookup uses the user's Token, not the username.
			var adUser = activeDirectory.GetUser(user.Token);

			// The in-memory user is changed before the database write. If the command fails, the
			// caller's object and the stored name differ.
			user.DisplayName = adUser.DisplayName;

			// Id must be set; a null Id throws here.
			var command = _databaseWriteDataSource.GetUpdateUserNameCommand(user.Id!.Value, user.DisplayName, cancellationToken);

			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Removes the user from all rule assignments, team assignments, timelines, rules and user groups in database.</summary>
		/// <param name="user">The user that might have references in the database.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
		{
			// This runs as a single command keyed by user ID, covering rule assignments, team
			// assignments, timelines, rules and user groups.
			var command = _databaseWriteDataSource.GetRemoveAllUserReferencesCommand(user.Id!.Value, cancellationToken);

			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Delete user's custom work time settings.</summary>
		/// <param name="userId">The ID of the user in database.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
		{
			// The result is ignored, so it makes no difference whether any settings existed.
			var command = _databaseWriteDataSource.GetDeleteCustomWorkTimeSettingsCommand(userId, cancellationToken);

			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Delete user's timelines.</summary>
		/// <param name="userId">The ID of the user in database.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			// The result is ignored, so a user with no timelines is not an error.
			var command = _databaseWriteDataSource.GetDeleteUserTimelinesCommand(userId, cancellationToken);

			await _databaseWriteDataSource.ExecuteNonQueryCommandAsync(command).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>Creates a user source based on the information in arguments.</summary>
		public IUserSource CreateUserSource(string username, string? displayName = default, string? password = default, string? token = default, string? cookieSecret = default, string? lockSecret = default, string? passwordResetSecret = default) => new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

		/// <summary>Checks whether the current number of users is below the license limit asynchronously.</summary>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A task that resolves to <c>true</c> if the user count is below the license limit; <c>false</c> if the limit is reached.</returns>
		public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
		{
			var userLimit = LicenseLimits.MaximumNumberOfUsers.AsReadOnly();
			// The reads go through GetUsersFromDatabaseAsync with these two flags. Whatever those
			// flags filter out is not counted, and deactivated users are only excluded by the
			// Where that follows.
			var users = await GetUsersFromDatabaseAsync(false, true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// Deactivated users do not count against the seat limit.
			var activeUserCount = users.Where(user => !user.IsDeactivated).Count();

			// The comparison is strictly less than. With a limit of 10 and 10 active users this
			// returns false, so no further user may be added.
			return activeUserCount < userLimit;
		}

		/// <summary>Retrieves the allowed operations for each specified server user.</summary>
		/// <param name="users">A collection of server users for whom to retrieve allowed operations. Cannot be null or empty.</param>
		/// <param name="currentUserId">The unique identifier of the current user making the request.</param>
		/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
		/// <returns>A dictionary mapping user IDs to a read-only set of allowed operations for each user.</returns>
		public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
		{
			var allowedOperationsByUserId = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

			var operationsForCurrentUser = ServerUserOperation.GetPersonalOperations();

			// Only the first user's username is passed to the role check, so users must not be
			// empty: First() throws on an empty sequence. Either the database role or the thread
			// principal role is enough to grant administrator operations.
			if (await RoleService.IsCurrentUserInSpecificRoleAsync(users.First().Source.Username, SystemRole.Administrator, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
				|| RoleService.IsCurrentThreadUserInSpecificRole(SystemRole.Administrator))
			{
				foreach (var user in users)
				{
					// The order of the checks matters. The current user always gets only personal
					// operations, even when deactivated, so an administrator cannot manage their
					// own account through this path.
					var operations
						= user.Id == currentUserId   // is it the current logged-in user?
						? operationsForCurrentUser   // A special case, the admin cannot edit that user. Afterall he edits the current user
						: user.IsDeactivated         // Has the user been already deactivated?
						? ServerUserOperation.GetPermissionsForDeactivatedUsers(includePrimaryTeamManagement: !user.IsActiveDirectoryUser)
						: ServerUserOperation.GetAllOperations();

					// A user ID that appears twice in users makes Add throw, since each ID may
					// hold only one entry. A null ID throws on the int cast.
					allowedOperationsByUserId.Add((int)user.Id!, operations);
				}
			}

			// This is evaluated once for the whole batch, not per user. It is awaited even when
			// every user was already handled in the administrator pass.
			var isUserAbleToResetPasswordOtherwise = await IsUserAbleToResetPasswordOtherwiseAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

			// Users already given administrator operations above are skipped, so this pass only
			// covers callers who are not administrators. Without the ContainsKey check, Add would
			// throw on a duplicate key.
			foreach (var user in users)
			{
				if (allowedOperationsByUserId.ContainsKey((int)user.Id!))
					continue;

				// This mirrors the administrator rules. The only difference is that active users
				// get GetAppropriatedOperations, limited by the password-reset flag, instead of
				// every operation.
				var operations
					= user.Id == currentUserId
					? operationsForCurrentUser
					: user.IsDeactivated
					? ServerUserOperation.GetPermissionsForDeactivatedUsers(includePrimaryTeamManagement: !user.IsActiveDirectoryUser)
					: ServerUserOperation.GetAppropriatedOperations(isUserAbleToResetPasswordOtherwise);

				allowedOperationsByUserId.Add((int)user.Id!, operations);
			}

			return allowedOperationsByUserId;
		}
	}
}
