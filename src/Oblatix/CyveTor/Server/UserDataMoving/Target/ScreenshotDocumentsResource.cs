/*
 * Transfer shape naming a user's screenshot documents by OpenID Connect user id, environment,
 * screenshot time and sequence number; Create fills all four properties in one call.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
  public string OpenIdConnectUserId { get; set; }

  public string EnvironmentId { get; set; }

  public DateTimeOffset ScreenshotTime { get; set; }

  public long Sequence { get; set; }

  public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence) => new()
  {
    OpenIdConnectUserId = openIdConnectUserId,
    EnvironmentId = environmentId,
    ScreenshotTime = screenshotTime,
    Sequence = sequence,
  };
}
