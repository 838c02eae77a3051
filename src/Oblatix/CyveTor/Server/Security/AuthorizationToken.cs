namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The operations of the server roles a user belongs to.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
  /// <summary>
  /// Without a user context nothing is authorized.
  /// </summary>
  public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

  public bool IsAuthorized(Operation operation) => operations.Contains(operation);

  public void AssertAuthorized(Operation operation)
  {
    if (!IsAuthorized(operation))
      throw new NotAuthorizedException(operation);
  }
}

/// <summary>
/// Answered with 403.
/// </summary>
public class NotAuthorizedException(Operation operation) : Exception($"Operation {operation} is not authorized.");
