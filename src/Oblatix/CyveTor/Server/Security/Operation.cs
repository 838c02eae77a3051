namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// What a server role lets its members do. The Administrators role in the schema holds every one.
/// </summary>
public enum Operation
{
  EditSettings,
  EditScreenshotsSettings,
  CreateSetup,
  EditTimelines,
  ViewUsers
}
