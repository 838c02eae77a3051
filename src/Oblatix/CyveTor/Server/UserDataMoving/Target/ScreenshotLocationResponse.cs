/*
 * Response shape that carries a single screenshot location string.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
  public string Location { get; set; }
}
