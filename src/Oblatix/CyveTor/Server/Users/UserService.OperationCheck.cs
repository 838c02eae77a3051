/*
 * Decides whether an operation on a user is allowed by building that user's allowed-operation set
 * from the authentication type, the acting user's id and whether the user count is under the
 * license limit.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
            .ConfigureAwait(false);

        // Builders are created fresh on each call, so settings and license state are never cached
        // between checks.
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        // Returns true only if the requested operation is among those allowed for this user.
        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
}
