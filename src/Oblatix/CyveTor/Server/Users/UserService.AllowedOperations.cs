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

		/// <summary>Creates a user source based on the information in arguments.</summary>
		public IUserSource CreateUserSource(string username, string? displayName = default, string? password = default, string? token = default, string? cookieSecret = default, string? lockSecret = default, string? passwordResetSecret = default) => new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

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
