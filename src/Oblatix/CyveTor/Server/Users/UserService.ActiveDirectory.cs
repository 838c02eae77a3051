/*
 * Updates each given user's name one at a time, awaiting the single-user update before starting
 * the next, all under one profiler task scope.
 */
namespace Oblatix.CyveTor.Server.Users;

using Oblatix.CyveTor.Shared.ObjectChange;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

public partial class UserService : IUserService
{
  public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory", null);

    foreach (var user in users)
    {
      await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
    }
  }
}
