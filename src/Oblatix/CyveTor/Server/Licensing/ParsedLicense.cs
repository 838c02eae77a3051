namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// A license name and key as entered; Empty stands for a trial.
/// </summary>
public record ParsedLicense(string? Name, string? Key)
{
  public static readonly ParsedLicense Empty = new(null, null);

  public static ParsedLicense Create(string? name, string? key) => new(name, key);
}

public enum PersonalLicenseType
{
  Trial,
  Licensed
}

public record PersonalLicense(PersonalLicenseType LicenseType, string? FirstPart, string? SecondPart);

/// <summary>
/// What the license-key component tells of a key.
/// </summary>
public record LicenseKeyInfo(bool Enabled, DateOnly? ExpiryDate, int? SeatCount, string? Holder)
{
  public int? Users => SeatCount;
}

public record ResolvedLicense(PersonalLicense PersonalLicense, LicenseKeyInfo Authorization)
{
  public LicenseKeyInfo Data => Authorization;
}
