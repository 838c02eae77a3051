namespace Oblatix.CyveTor.Server.Security;

using Microsoft.AspNetCore.Identity;

/// <summary>
/// PBKDF2 password hashes, through ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
  private readonly PasswordHasher<object> _hasher = new();

  public string HashPassword(string password) => _hasher.HashPassword(this, password);

  public bool VerifyPassword(string hashedPassword, string password) =>
    _hasher.VerifyHashedPassword(this, hashedPassword, password) != PasswordVerificationResult.Failed;
}
