namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Someone who signs in, found as a stored user by type and key.
/// </summary>
public interface IUserSource
{
  string UserType { get; }

  string UserKey { get; }

  string? Username { get; }

  Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name);

public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

public class UserNotFoundException() : Exception("User not found.");
