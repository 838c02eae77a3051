/*
 * Holds the outcome of a license key check: an optional error code, the free-upgrade expiry date
 * and the seat quantity. Shared static instances cover the fixed error outcomes.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string? ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// All three values are null. The controller returns this when the caller lacks settings
        /// rights, so the result carries neither an error nor data.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
    }
}
