/*
 * Serves the admin license API. A GET shows the stored license, "check" validates a name and key
 * without saving them, and a POST stores a license or reverts to trial. Every action first tests
 * the caller's token for EditSettings. LicenseResolver reads the license, LicenseChecker validates
 * it and LicenseWriter saves it, and all three are taken from the service provider in the
 * constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseChecker _licenseDataProvider;
        private readonly LicenseResolver _licenseReader;
        private readonly LicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws when a type is not registered, so a missing licensing service
        /// fails while the controller is being built rather than later.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseChecker>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // Returns null rather than an error status, so a caller without EditSettings and a
            // server with no license look the same to the client.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return null;

            var license = _licenseReader.ResolveLicense();
            if (license == null)
                return null;

            // A trial exposes only the seat count. Its name, key, expiry date and hash stay null.
            if (license.PersonalLicense.LicenseType == PersonalLicenseType.Trial)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.Authorization.SeatCount
                };
            }

            // The expiry date becomes midnight of that day through TimeOnly.MinValue; for example,
            // day D becomes D at 00:00:00. Authorization.Holder is sent to the client as
            // LicenseKeyHash.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.PersonalLicense.FirstPart,
                LicenseKey = license.PersonalLicense.SecondPart,
                FreeUpgradeExpirationDate = license.Authorization.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.Authorization.SeatCount,
                LicenseKeyHash = license.Authorization.Holder
            };
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string? licenseName, string? licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return LicenseCheckResult.Null;

            try
            {
                // Both inputs are trimmed first, so pasted spaces around the name or key do not
                // cause a mismatch. A null result from the checker maps to InvalidLicenseKey.
                var keyInfo = _licenseDataProvider.GetLicenseKeyInfo(licenseName?.Trim(), licenseKey?.Trim());

                return keyInfo == null
                    ? LicenseCheckResult.InvalidLicenseKey
                    : keyInfo.Enabled
                        ? LicenseCheckResult.Expired
                        : new LicenseCheckResult(
                            errorMessage: null,
                            freeUpgradeExpirationDate: keyInfo.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                            quantity: keyInfo.SeatCount);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // This exception becomes its own preset result, so the client gets a specific code
                // instead of a failed request. Any other exception propagates.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            // Throws when the caller lacks EditSettings, unlike the GET actions, which quietly
            // return empty values.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            ParsedLicense license;
            // Only "license" and "trial" lead to a write; "trial" stores ParsedLicense.Empty. Any
            // other value, including null, returns without changing anything.
            switch (viewModel.LicenseType)
            {
                case "license":
                    license = ParsedLicense.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    license = ParsedLicense.Empty;
                    break;
                default:
                    return;
            }

            await _licenseWriter.WriteLicenseAsync(license, cancellationToken).ConfigureAwait(false);
        }
    }

    public class LicensePostViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
    }

    public class LicenseViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string? LicenseKeyHash { get; set; }
    }
}
