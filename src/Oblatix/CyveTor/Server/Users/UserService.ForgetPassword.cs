/*
 * Starts a password reset and answers user lookups and permission queries for the user service.
 * ForgetPasswordAsync checks the reset input, loads the matching user by type and key and, if that
 * user has no lock secret, stores a hashed reset secret and date and saves the user.
 * GetAllowedOperationsAsync builds each user's allowed operations from the current authentication
 * type and whether the license has room for more users. GetAsync returns the single user matching
 * a source's type and key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Common;
using Oblatix.CyveTor.Server.Exceptions;
using Oblatix.CyveTor.Server.Groups;
using Oblatix.CyveTor.Server.Permissions;
using Oblatix.CyveTor.Server.Users.Managers;
using Oblatix.CyveTor.Server.Users.Managers.Anonymous.Handlers;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Exceptions;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Services.Users;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>Prompts password resetting process for user.</summary>
    /// <param name="cyveTorUser">User whose password will be reset.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>Server user from database if password reset was done, otherwise <c>null</c>.</returns>
    public async Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.ForgetPasswordAsync", null);

        // Both the secret and the date are required, because the date is read with .Value further
        // down.
        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) ||
            cyveTorUser.PasswordResetDate == null)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        var users = await _userDatabase
            .GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        // The pattern matches only when exactly one user exists and its LockSecret is null or
        // empty; a missing or locked user leads to null, and more than one match makes
        // SingleOrDefault throw.
        if (users.SingleOrDefault() is { LockSecret: null or "" } existingUser)
        {
            // Only the hash of the reset secret is stored, so the plain secret in cyveTorUser
            // never reaches the database.
            var userWithResetSecretSet = existingUser.ForgetPassword(
                SecretHasher.Hash(cyveTorUser.PasswordResetSecret),
                cyveTorUser.PasswordResetDate.Value);

            // The updated user is saved before it is returned.
            await _userDatabase.SaveAsync(userWithResetSecretSet, cancellationToken).ConfigureAwait(false);

            return userWithResetSecretSet;
        }

        return null;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        int currentUserId,
        IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The license check runs once and the result is shared by every user in the batch.
        var canAddUserLicense =
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, canAddUserLicense));

        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.GetAsync", null);

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        // This returns null when no user matches and throws when several do.
        return users.SingleOrDefault();
    }
}
