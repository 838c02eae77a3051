/*
 * Holds one role's data: an identifier, a display name, member users as an array of strings, and
 * an optional default flag that may be left unset.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RouteData = Microsoft.AspNetCore.Routing.RouteData;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles
{
    public class RoleModel
    {
        public string RoleId { get; set; }
        public string Name { get; set; }
        public string[] Users { get; set; }
        public bool? IsDefault { get; set; }
    }
}
