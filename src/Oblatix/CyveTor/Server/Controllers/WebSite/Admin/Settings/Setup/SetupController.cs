/*
 * Serves the ui-api/setup endpoints that produce a client deployment file and check client
 * credentials, and each action first calls AssertAuthorized for CreateSetup. Get returns the
 * stored deployment content after DeploymentContentHandler.Prepare; Post returns it as an indented
 * camelCase JSON download, filling the server URL from the request and setting an override marker.
 * CheckUser validates a client account against the user database when authentication is "CyveTor",
 * otherwise against Windows machine or domain credentials through CheckWindowsUser. Exceptions
 * during the check are logged and reported as Invalid.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.AppSettingsProvider;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// The class carries no Authorize attribute; each action adds its own.
    /// </summary>
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // Passes true here, while CheckUser passes false before reading the stored password.
            DeploymentContentHandler.Prepare(deployment, true);
            return deployment;
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            Response.ContentType = MediaTypes.ApplicationJson;
            Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

            // With no stored content a new DTO is used, and ??= attaches a server section so the
            // Url check below has an object to read.
            var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
            var server = deployment.Server ??= new ClientSettingsServerDto();

            if (server.Url == null)
                server.Url = $"{Request.Scheme}://{Request.Host}";

            // Every downloaded file gets _override set to "forbid", whatever the stored content
            // holds.
            deployment._override = "forbid";

            // Null properties are left out of the file, and names become camelCase, e.g.
            // Server.Url is written as server.url.
            return Json(deployment, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // A null or empty username is Invalid without any lookup.
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var appSettingsSnapshot = _globalAppSettings.GetSnapshot();

                if (appSettingsSnapshot.AuthenticationType() == "CyveTor")
                {
                    // The key is the lowercased username, so "Admin" and "admin" find the same
                    // records.
                    var dbUsers = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(
                            "CyveTor",
                            clientUsername.ToLower()),
                        cancellationToken);

                    if (dbUsers.Length == 0)
                        return ClientValidStatus.NotExists;

                    // Only records with a null LockSecret count, so matches that all have one give
                    // Invalid rather than NotExists; more than one such record makes
                    // SingleOrDefault throw, which the catch turns into Invalid.
                    var dbUser = dbUsers.SingleOrDefault(a => a.LockSecret == null);

                    return dbUser == null
                        ? ClientValidStatus.Invalid
                        : ClientValidStatus.IsValid;
                }

                var userWithDomain = clientUsername.Split('\\');
                if (userWithDomain.Length != 2)
                    return ClientValidStatus.Invalid;

                // When no new password is being set, the password stored in the deployment content
                // is checked instead of the one sent; ?. yields null when there is no content or
                // server section.
                if (!updateClientPassword)
                {
                    var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    DeploymentContentHandler.Prepare(deploymentFileDto, false);
                    clientPassword = deploymentFileDto?.Server?.Password;
                }

                return CheckWindowsUser(userWithDomain[0], userWithDomain[1], clientPassword)
                    ? ClientValidStatus.IsValid
                    : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string machineName, string userName, string password)
        {
            // A name equal to this host, ignoring case, is checked as a local account; any other
            // name is treated as a domain.
            var contextType = machineName.EqualsIgnoringCase(Environment.MachineName)
                ? System.DirectoryServices.AccountManagement.ContextType.Machine
                : System.DirectoryServices.AccountManagement.ContextType.Domain;

            try
            {
                using (var domainValidationContext = new System.DirectoryServices.AccountManagement.PrincipalContext(
                           contextType,
                           machineName))
                {
                    // Wrong credentials return false; failures opening the context are caught
                    // below, logged and also give false.
                    return domainValidationContext.ValidateCredentials(userName, password);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking Windows user {user}", userName);
                return false;
            }
        }
    }

    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
        public bool SendAsFollowingUser { get; set; }
    }
}
