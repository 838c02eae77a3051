namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// What may be done to a user account.
/// </summary>
public sealed record ServerUserOperation(string Name)
{
  public static readonly ServerUserOperation Edit = new(nameof(Edit));
  public static readonly ServerUserOperation ResetPassword = new(nameof(ResetPassword));
  public static readonly ServerUserOperation ManagePrimaryTeam = new(nameof(ManagePrimaryTeam));
  public static readonly ServerUserOperation Activate = new(nameof(Activate));
  public static readonly ServerUserOperation Deactivate = new(nameof(Deactivate));
  public static readonly ServerUserOperation Delete = new(nameof(Delete));

  /// <summary>
  /// What users may do to their own account.
  /// </summary>
  public static IReadOnlySet<ServerUserOperation> GetPersonalOperations() => new HashSet<ServerUserOperation> { Edit };

  public static IReadOnlySet<ServerUserOperation> GetAllOperations() =>
    new HashSet<ServerUserOperation> { Edit, ResetPassword, ManagePrimaryTeam, Activate, Deactivate, Delete };

  public static IReadOnlySet<ServerUserOperation> GetPermissionsForDeactivatedUsers(bool includePrimaryTeamManagement, bool includeActivation = true) =>
    new[] { Delete }.Concat(includeActivation ? [Activate] : []).Concat(includePrimaryTeamManagement ? [ManagePrimaryTeam] : []).ToHashSet();

  /// <summary>
  /// What may be done to another active user; a password reset only where the server keeps the
  /// password.
  /// </summary>
  public static IReadOnlySet<ServerUserOperation> GetAppropriatedOperations(bool isUserAbleToResetPasswordOtherwise) =>
    new[] { Edit, ManagePrimaryTeam, Deactivate, Delete }.Concat(isUserAbleToResetPasswordOtherwise ? [ResetPassword] : []).ToHashSet();
}
