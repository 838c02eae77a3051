/*
 * Handles the login post: it looks up a local CyveTor account by lowercased username, verifies the
 * stored password hash, and signs in a cookie principal.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Users;

[Route("ui-api/login")]
public class LoginController(IUserDatabase userDatabase, PasswordHasher passwordHasher) : Controller
{
  /// <summary>
  /// Signs a local account in with a cookie that carries its user id; wrong credentials get 401.
  /// </summary>
  [HttpPost]
  public async Task<IActionResult> Post([FromBody] LoginViewModel viewModel, CancellationToken cancellationToken)
  {
    // The key is matched in lowercase, and a missing username becomes an empty string.
    var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", viewModel.Username?.ToLower() ?? ""), cancellationToken).ConfigureAwait(false);
    // No match, an account with no stored password, or a failed check all give 401.
    // SingleOrDefault throws if two accounts match.
    if (users.SingleOrDefault() is not { Password: { } password } user || !passwordHasher.VerifyPassword(password, viewModel.Password ?? ""))
      return Unauthorized();

    var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString())], CookieAuthenticationDefaults.AuthenticationScheme);
    await HttpContext.SignInAsync(new ClaimsPrincipal(identity)).ConfigureAwait(false);
    return Ok();
  }
}

public class LoginViewModel
{
  public string? Username { get; set; }

  public string? Password { get; set; }
}
