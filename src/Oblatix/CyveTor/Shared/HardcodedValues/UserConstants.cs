namespace Oblatix.CyveTor.Shared.HardcodedValues;

public static class UserConstants
{
  /// <summary>
  /// The name recorded for a user whose directory name is not known.
  /// </summary>
  public const string UNKNOWN_USER_NAME = "Unknown";
}
