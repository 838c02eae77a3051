// Stand-in for the outside license-key component, which this build does not have. It refuses
// every key, so no license name and key are ever accepted.
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

using Oblatix.CyveTor.Server.Licensing;

public static class LicenseKeyComponent
{
  public static LicenseKeyInfo? GetKeyInfo(string? licenseName, string? licenseKey) => null;
}
