namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A local account and the secrets of a request about it; its key is the lower-case username.
/// </summary>
public class CyveTorUser(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
  : IUserSource
{
  public string UserType => "CyveTor";

  public string UserKey => username.ToLower();

  public string Username => username;

  public string? Password => password;

  public string? Token => token;

  public string? CookieSecret => cookieSecret;

  public string? LockSecret => lockSecret;

  public string? PasswordResetSecret => passwordResetSecret;

  public DateTime? PasswordResetDate { get; init; }

  public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(displayName));
}
