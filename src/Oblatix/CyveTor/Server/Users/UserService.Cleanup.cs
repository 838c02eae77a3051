/*
 * Runs two cleanup passes over the user store, each inside a profiler scope that closes when the
 * method returns. One loads every user, including those marked deleted, and removes references to
 * each deleted one. The other clears stale password reset secrets and saves each changed user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var s = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
            // The flag is set on a copy of the shared All query, so that users marked deleted are
            // among those returned.
            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            foreach (var deletedUser in allUsers.Where(a => a.Deleted))
            {
                // Users are handled one at a time, each awaited before the next.
                await ((IUserService)this).RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Removes all expired password reset entries from the database.</summary>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var s = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // A reset with a secret but no date is always cleared. With a date, a reset 30 hours
            // old gives TotalDays 1.25 and is cleared, while one 20 hours old gives 0.83 and is
            // kept.
            foreach (var user in allUsers.Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1)))
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
