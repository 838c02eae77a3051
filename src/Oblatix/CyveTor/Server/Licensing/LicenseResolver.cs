namespace Oblatix.CyveTor.Server.Licensing;

using Oblatix.CyveTor.Shared.AppSettings;

public class LicenseResolver(GlobalAppSettings globalAppSettings, LicenseChecker licenseChecker)
{
  public const string LicenseKey = "License";

  public const int TrialSeatCount = 5;

  /// <summary>
  /// The license that ResolveLicense gives; its Data.Users is the seat count.
  /// </summary>
  public ResolvedLicense? GetLicense() => ResolveLicense();

  /// <summary>
  /// Null when no license is stored or its key is not accepted; the empty license is a trial.
  /// </summary>
  public ResolvedLicense? ResolveLicense()
  {
    var license = globalAppSettings.GetSnapshot().Get<ParsedLicense>(LicenseKey);
    if (license == null)
      return null;

    if (license == ParsedLicense.Empty)
      return new ResolvedLicense(new PersonalLicense(PersonalLicenseType.Trial, null, null), new LicenseKeyInfo(false, null, TrialSeatCount, null));

    return licenseChecker.GetLicenseKeyInfo(license.Name, license.Key) is { Enabled: false } keyInfo
      ? new ResolvedLicense(new PersonalLicense(PersonalLicenseType.Licensed, license.Name, license.Key), keyInfo)
      : null;
  }
}
