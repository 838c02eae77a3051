namespace Oblatix.CyveTor.Server.Users;

using Oblatix.CyveTor.Shared.Users;

/// <summary>
/// What the current user may do to a user: the personal operations to themself; to a deactivated
/// user, those for deactivated users (activation only while a seat is free); to another user, the
/// appropriate ones, with a password reset only under CyveTor authentication.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canAddUserLicense)
{
  public IReadOnlySet<ServerUserOperation> Build(ServerUser user) =>
    user.UserId == currentUserId ? ServerUserOperation.GetPersonalOperations()
    : user.IsDeactivated ? ServerUserOperation.GetPermissionsForDeactivatedUsers(!user.IsActiveDirectoryUser, canAddUserLicense)
    : ServerUserOperation.GetAppropriatedOperations(authenticationType == "CyveTor");
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
  public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userAllowedOperationsBuilder.Build(user);

  public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}
