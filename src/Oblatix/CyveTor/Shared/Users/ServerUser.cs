/*
 * Describes one stored user and its lifecycle. Each change, such as locking, deactivating,
 * deleting or resetting a password, returns a copy through a with-expression and leaves the
 * original as it was. DisplayName, FirstName, LastName, ViewKey, IdentityProviderType and Deleted
 * stay settable for changes in place. Several members only alias others (Id, Name, IsDeleted,
 * IsDeactivated, Archive, ResetPasswordHard), so reading or writing either side touches the same
 * value.
 */
namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A stored user, found by type and key; changes return a new copy. The directory sync and the
/// duplicate rename change a few fields in place before they save.
/// </summary>
public record ServerUser : IUserSource
{
  public int UserId { get; init; }

  /// <summary>
  /// Never null; it only wraps UserId, which CreateNew leaves at 0.
  /// </summary>
  public int? Id => UserId;

  public string UserType { get; init; } = "";

  public string UserKey { get; init; } = "";

  public string? Username { get; init; }

  public string DisplayName { get; set; } = "";

  /// <summary>
  /// Writing Name changes DisplayName, which is also what GetUserDetailsAsync returns.
  /// </summary>
  public string Name
  {
    get => DisplayName;
    set => DisplayName = value;
  }

  public string? Email { get; init; }

  public string? FirstName { get; set; }

  public string? LastName { get; set; }

  /// <summary>
  /// The PasswordHasher hash of a local account's password.
  /// </summary>
  public string? Password { get; init; }

  public string? Token { get; init; }

  public string? CookieSecret { get; init; }

  public string? LockSecret { get; init; }

  public string? PasswordResetSecret { get; init; }

  public DateTime? PasswordResetDate { get; init; }

  public string? MailError { get; init; }

  public int? PrimaryTeamId { get; init; }

  public string? ViewKey { get; set; }

  public int FlagsValue { get; init; }

  public ServerUserIdentityProviderType IdentityProviderType { get; set; }

  public bool Deleted { get; set; }

  public bool IsDeleted => Deleted;

  /// <summary>
  /// Archived (deactivated) users take no seat.
  /// </summary>
  public bool Archived { get; init; }

  public bool IsDeactivated => Archived;

  /// <summary>
  /// Only the type "CyveTor" counts as having no identity provider. Any other type counts as
  /// connected, including the default empty type.
  /// </summary>
  public bool HasIdentityProviderConnection => UserType != "CyveTor";

  public bool IsActiveDirectoryUser => UserType == "Windows";

  /// <summary>
  /// A Windows user's key is its security identifier.
  /// </summary>
  public string ObjectIdentifier => UserKey;

  public IUserSource Source => this;

  public static ServerUser CreateNew(string userType, string userKey, string username, string displayName) =>
    new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName };

  /// <summary>
  /// The key is replaced along with the names, so the user's type-and-key pair changes too.
  /// </summary>
  public ServerUser Update(string username, string displayName, string userKey) => this with { Username = username, DisplayName = displayName, UserKey = userKey };

  public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

  /// <summary>
  /// Clearing LockSecret while setting new credentials ends the lock. The password-reset fields are
  /// left as they were.
  /// </summary>
  public ServerUser Unlock(string password, string token, string cookieSecret) =>
    this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null };

  public ServerUser Deactivate() => this with { Archived = true };

  public ServerUser Archive() => Deactivate();

  public ServerUser Delete() => this with { Deleted = true };

  public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
    this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

  /// <summary>
  /// Besides setting new credentials, clears both reset fields, so the pending reset ends.
  /// </summary>
  public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
    this with { Password = password, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

  public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

  public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

  public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

  public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

  /// <summary>
  /// Example: user 7 of type Windows with key K1 and username bob gives "7 Windows:K1 (bob)". A
  /// null username leaves empty parentheses.
  /// </summary>
  public string ToDiagnosticsString() => $"{UserId} {UserType}:{UserKey} ({Username})";

  /// <summary>
  /// Answers at once from DisplayName; the timeout and token are not used.
  /// </summary>
  public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

public enum ServerUserIdentityProviderType
{
  CyveTorLocal,
  ActiveDirectory,
  CyveTorDomainMaster
}
