/*
 * Resolves a user source to a stored server user, creating the record when none exists, and marks
 * stored users as locked. Each get-or-create call holds a lock keyed by the formatted user type
 * and key while it queries and saves through the user database. New records are archived when the
 * count of non-archived users has reached the license limit, and existing records get their
 * username refreshed from the source. The batch method sends sources one by one through the
 * single-user path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.GetOrCreateUserAsync");

            // The lock is disposed at method exit, so it spans the lookup, the license check and
            // the save.
            using var @lock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one record matches the type and key; no match
            // gives null and leads to creation.
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                // A CyveTorUser is never created here; only other sources may add a record when
                // none matches.
                if(userSource.GetType() == typeof(CyveTorUser))
                    throw new UserNotFoundException();

                using var _ = Profiler.Task("CreateUser");

                var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                serverUser = ServerUser.CreateNew(
                    userSource.UserType,
                    userSource.UserKey,
                    userSource.Username ?? "",
                    details.Name ?? "");

                // The count is taken before the new record is saved, so only already stored active
                // users are compared with the limit.
                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A user created past the limit is still saved, only in archived form, so it is
                // left out of later counts.
                if(!isUserCountBelowLicenseLimit)
                    serverUser = serverUser.Archive();

                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
                // The flag is false for a newly created record; the existing-record path returns
                // true.
                return new GetOrCreateUserResult(serverUser, false);
            }

            // A null source username counts as empty, so a stored "ann" against a null source is
            // saved back as "", while a stored "" against a null source triggers no save.
            if (serverUser.Username != (userSource.Username ?? ""))
                serverUser = await _userDatabase.SaveAsync(
                    serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey),
                    cancellationToken
                    ).ConfigureAwait(false);

            return new GetOrCreateUserResult(serverUser, true);
        }

        /// <summary>
        /// Sources are handled one after another in input order; if one throws, the exception
        /// propagates and records already saved for earlier sources stay saved.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");

            var serverUsers = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                var getOrCreateResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                serverUsers.Add(getOrCreateResult.ServerUser);
            }
            return serverUsers.ToArray();
        }

        /// <summary>Checks whether the current number of users is below the license limit asynchronously.</summary>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that resolves to <c>true</c> if the user count is below the license limit; <c>false</c> if the limit is reached.</returns>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.GetLicense();

            // Archived users are excluded, so only active records count toward the limit.
            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All with
                {
                    IncludeArchived = false
                }, cancellationToken).ConfigureAwait(false);

            var count = users.Length;

            // Without a license the limit is 1, so zero active users pass (0 < 1) and one active
            // user fails (1 < 1 is false).
            var limit = license?.Data.Users ?? 1;

            return count < limit;
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.LockUserAsync");

            // The cast throws for any source other than CyveTorUser.
            var cyveTorUser = (CyveTorUser)user;
            // A null or empty secret is rejected before any database access.
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var existingUser = users.SingleOrDefault();
            // A missing record returns null rather than throwing, unlike the get-or-create path
            // for this source type.
            if (existingUser == null)
                return null;

            // Only the hash of the lock secret is handed to the record.
            var lockedUser = existingUser.Lock(SecretHasher.Hash(cyveTorUser.LockSecret));

            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
