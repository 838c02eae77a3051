/*
 * Stores a license under the key LicenseResolver reads, through a global-scope updater that is
 * set, committed and then disposed.
 */
namespace Oblatix.CyveTor.Server.Licensing;

using Oblatix.CyveTor.Shared.AppSettings;

public class LicenseWriter(GlobalAppSettings globalAppSettings)
{
  public async Task WriteLicenseAsync(ParsedLicense license, CancellationToken cancellationToken)
  {
    using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
    updater.Set(LicenseResolver.LicenseKey, license);
    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
  }
}
