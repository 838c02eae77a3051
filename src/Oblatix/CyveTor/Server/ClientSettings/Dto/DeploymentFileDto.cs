namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// The tracker settings that the setup download hands out.
/// </summary>
public class DeploymentFileDto
{
  public ClientSettingsServerDto? Server { get; set; }

  public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
  public string? Url { get; set; }

  public string? Password { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
  Invalid,
  NotExists,
  IsValid
}

public static class DeploymentContentHandler
{
  /// <summary>
  /// For display the client password is blanked; otherwise it stays readable. A null dto passes.
  /// </summary>
  public static void Prepare(DeploymentFileDto? deployment, bool forDisplay)
  {
    if (forDisplay && deployment?.Server != null)
      deployment.Server.Password = null;
  }
}
