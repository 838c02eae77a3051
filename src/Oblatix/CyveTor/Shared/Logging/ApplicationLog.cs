namespace Oblatix.CyveTor.Shared.Logging;

using Microsoft.Extensions.Logging;

/// <summary>
/// The log of code that has no logger of its own.
/// </summary>
public static class ApplicationLog
{
  private static readonly ILogger Logger = LoggerFactory.Create(logging => logging.AddConsole()).CreateLogger("Oblatix.CyveTor");

  public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);

  public static void WriteError(Exception exception) => Logger.LogError(exception, "{Message}", exception.Message);
}
