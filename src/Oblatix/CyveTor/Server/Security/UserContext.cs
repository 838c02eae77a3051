namespace Oblatix.CyveTor.Server.Security;

using System.Reactive.Disposables;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope);

public interface IUserContextScopeFactory
{
  /// <summary>
  /// Opens the context for the current async flow until the result is disposed.
  /// </summary>
  IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
  /// <summary>
  /// The user of the open user context; null without one.
  /// </summary>
  ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
  AuthorizationToken Token { get; }
}

public class UserContextScopeFactory : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
  private static readonly AsyncLocal<UserContext?> Current = new();

  public ServerUser User => Current.Value?.User!;

  public AuthorizationToken Token => Current.Value?.Token ?? AuthorizationToken.NotSet;

  public IDisposable Create(UserContext userContext)
  {
    var previous = Current.Value;
    Current.Value = userContext;
    return Disposable.Create(() => Current.Value = previous);
  }
}
