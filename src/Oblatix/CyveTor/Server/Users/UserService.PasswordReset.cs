/*
 * Repairs and resets stored user accounts through the user database. RenameDuplicateUsernames
 * loads every user and groups them by name without regard to case. In each group it keeps one user
 * and saves the others under suffixed names. ResetPasswordAsync and ResetPasswordHardAsync each
 * validate the request, look up one user by type and key, hash the new password, decode the token
 * and cookie secret, and save the updated user. Only ResetPasswordAsync also requires a match
 * against the stored reset secret.
 */
using System.Security.Claims;
using System.Security.Principal;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

#nullable enable

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
	public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// Users with a null or empty name are skipped. Grouping ignores case, so "Ann" and "ann"
		// collide, and only groups of two or more users remain.
		var duplicatedUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
			.Where(static u => !string.IsNullOrEmpty(u.Username))
			.GroupBy(static u => u.Username!, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(static g => g.Key, static g => g.ToArray())
			.Where(static p => p.Value.Length > 1);

		foreach (var (_, duplicatedUsersGroup) in duplicatedUsers)
		{
			// Under Windows authentication, the first member's name is looked up and the member
			// with the matching object identifier is kept. Otherwise, or when no member matches,
			// the first member is kept.
			var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
				? _windowsUserFinder.Find(duplicatedUsersGroup[0].Username!)
				: null;

			var activeUser = windowsUser != null
				? duplicatedUsersGroup.SingleOrDefault(u => u.ObjectIdentifier == windowsUser.ObjectIdentifier) ?? duplicatedUsersGroup[0]
				: duplicatedUsersGroup[0];

			var i = 0;
			var usersToRename = duplicatedUsersGroup.Where(u => u.UserId != activeUser.UserId);
			foreach (var user in usersToRename)
			{
				// The suffix count restarts for each group. For example, with three copies of
				// "ann", one is kept and the other two become "ann_old" and "ann_old1".
				var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());

				await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");

				i++;
			}
		}
	}

	/// <summary>Prompts password resetting with new password for given user.</summary>
	/// <param name="cyveTorUser">User whose password to reset.</param>
	/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
	/// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
	public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// All four values must be non-empty, or the caller gets an ArgumentException rather than
		// null.
		if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
		{
			throw new ArgumentException("ResetPassword arguments are missing.");
		}

		var dbUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);

		// SingleOrDefault throws if more than one user has this type and key.
		var dbUser = dbUsers.SingleOrDefault();

		// The stored secret is passed through ToSha512 before it is compared, so the request must
		// carry that hashed form. A missing user, a missing stored secret or a mismatch returns
		// null without saving.
		if (dbUser?.PasswordResetSecret == null || dbUser.PasswordResetSecret.ToSha512() != cyveTorUser.PasswordResetSecret)
		{
			return null;
		}

		var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);

		// The token and cookie secret arrive as compressed Base64 strings and are decoded before
		// they go into the updated user.
		var token = cyveTorUser.Token.FromCompressedBase64String();
		var cookieSecret = cyveTorUser.CookieSecret.FromCompressedBase64String();

		var newUser = dbUser.ResetPassword(hashedPassword, token, cookieSecret);

		return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Prompts hard password resetting with new password for given user.</summary>
	/// <param name="cyveTorUser">User whose password to reset.</param>
	/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
	/// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
	public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// No reset secret is required or checked here, so any user found by type and key gets the
		// new password.
		if (string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
		{
			throw new ArgumentException("ResetPasswordHard arguments are missing.");
		}

		var dbUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);

		var dbUser = dbUsers.SingleOrDefault();

		// An unknown user yields null and nothing is saved.
		if (dbUser == null)
		{
			return null;
		}

		var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);

		var token = cyveTorUser.Token.FromCompressedBase64String();
		var cookieSecret = cyveTorUser.CookieSecret.FromCompressedBase64String();

		var newUser = dbUser.ResetPasswordHard(hashedPassword, token, cookieSecret);

		return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
	}
}
