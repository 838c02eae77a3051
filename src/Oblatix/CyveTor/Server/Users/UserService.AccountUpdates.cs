using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>Asynchronously records the most recent mail error for the specified user.</summary>
    /// <param name="userId">The unique identifier of the user for whom to set the mail error message.</param>
    /// <param name="mailError">The error message describing the most recent mail delivery failure for the user.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetMailErrorAsync", null);

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");
        
        if (user.UserType != "CyveTor")
            throw new InvalidOperationException("Invalid user type");
        
        // Mail errors are recorded only on local accounts that still hold a lock secret. Any other
        // account makes this throw.
        if (string.IsNullOrEmpty(user.LockSecret))
            throw new InvalidOperationException("Invalid user active status.");

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>Assigns or updates the primary team of a user.</summary>
    /// <param name="userId">The user's ID in the database.</param>
    /// <param name="primaryTeamId">The team's ID in the database, or <c>null</c> if no primary team is to be set.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>The updated user from the database, or <c>null</c> if not found.</returns>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetPrimaryTeamAsync", null);

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // An unknown user returns null instead of throwing, unlike SetMailErrorAsync.
        if (user == null)
            return null;

        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.UnlockUserAsync", null);

        var cyveTorUser = (CyveTorUser)user;
        // All four secrets must be non-empty. The cast throws if the source is not a
        // CyveTorUser.
        if (string.IsNullOrEmpty(cyveTorUser.LockSecret) || string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("UnlockUser arguments are missing.");

        // The lookup is by user type and key, and it ignores the caller's cancellation token.
        var existing = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
        // Only a stored lock secret that decodes to the supplied one unlocks the account; a
        // missing account, an account with no lock secret, or a mismatch all return null rather
        // than throwing.
        if (existing == null || existing.LockSecret == null || SecretHasher.Decode(existing.LockSecret) != cyveTorUser.LockSecret)
            return null;
            
        // The password goes through the password hasher, while the token and cookie secret go
        // through SecretHasher, so the two are stored in different forms.
        var password = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = SecretHasher.Hash(cyveTorUser.Token);
        var cookieSecret = SecretHasher.Hash(cyveTorUser.CookieSecret);
        var toSave = existing.Unlock(password, token, cookieSecret);
        return await _userDatabase.SaveAsync(toSave, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>Updates the user's name from Active Directory.</summary>
    /// <param name="user">User to update name in database.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.UpdateNameFromActiveDirectory", null);

        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // Only Windows authentication looks the user up; any other mode, or a user not found,
        // leaves the record unchanged.
        var windowsUser = authenticationType == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
        if (windowsUser == null)
            return;

        var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        var name = userDetails?.Name;
        // A null name from the directory keeps the current display name, but a changed username
        // still triggers a save.
        if ((name != null && user.DisplayName != name) || user.Username != windowsUser.Username)
        {
            await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
        }
    }
}
