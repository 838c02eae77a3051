namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// A null Dir means the default folder; a null KeepDays keeps screenshots without limit.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, int? IntervalSeconds, int? KeepDays, bool DeleteExpired);
