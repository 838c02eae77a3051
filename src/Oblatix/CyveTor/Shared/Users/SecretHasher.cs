namespace Oblatix.CyveTor.Shared.Users;

using System.Text;

/// <summary>
/// Stores secrets in a form that Decode turns back into the secret.
/// </summary>
public static class SecretHasher
{
  public static string Hash(string secret) => Convert.ToBase64String(Encoding.UTF8.GetBytes(secret));

  public static string Decode(string hash) => Encoding.UTF8.GetString(Convert.FromBase64String(hash));
}

public static class UserTypeAndKey
{
  public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}

public enum SystemRole
{
  Administrator
}
