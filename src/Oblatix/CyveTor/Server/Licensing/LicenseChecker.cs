namespace Oblatix.CyveTor.Server.Licensing;

using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class LicenseChecker
{
  /// <summary>
  /// Null when the license-key component refuses the key.
  /// </summary>
  public LicenseKeyInfo? GetLicenseKeyInfo(string? licenseName, string? licenseKey) => LicenseKeyComponent.GetKeyInfo(licenseName, licenseKey);
}
