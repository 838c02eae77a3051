/*
 * Keeps server user records in line with Windows accounts and creates new users.
 * UpdateNamesFromActiveDirectoryAsync copies given name and surname from the Windows principal
 * onto each user, and RenameDuplicateUsernamesAsync moves a user onto the Windows account name,
 * soft-deleting the records that already held it. Both look the account up by a SAM name taken
 * from the user's Email. Each changed user is written right away through EditInAllServersAsync.
 * The constructor takes most dependencies directly and resolves LicenseResolver and RoleService
 * from the service provider.
 */
namespace Oblatix.CyveTor.Server.Users;

using Oblatix.Autofac.Services.DataSources.SQL;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Dtos.Connections.ApiHandlers.UpdateUserNamesAndTimezones;
using Oblatix.CyveTor.Shared.Dtos.Connections.ApiHandlers.UpdateUserStatus;
using Oblatix.CyveTor.Shared.Dtos.Connections.ApiHandlers.UserPassword;
using Oblatix.CyveTor.Shared.HardcodedValues;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Multitenancy.Logging;
using Oblatix.CyveTor.Shared.Plugins.Reports;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reports.Time;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Security.ServerRoles.ServerRolesPermissions;
using Oblatix.CyveTor.Server.Users.UserListAdmin;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Users.Permissions;

public partial class UserService : IUserService
{
    /// <summary>
    /// Source of the user list and the sink for every edit; EditInAllServersAsync is the only write
    /// path used in these methods.
    /// </summary>
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    /// <summary>
    /// Finds a Windows principal by SAM account name; a null result means no such account, and the
    /// calling loops skip that user.
    /// </summary>
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly LicenseResolver _licenseReader;
    private readonly SqlDataSource _databaseWriteDataSource;

    /// <summary>
    /// Resolved from the service provider in the constructor rather than injected as a parameter.
    /// </summary>
    private RoleService RoleService { get; }

    public bool CanEditUsers => true;

    /// <summary>
    /// Keyed async lock whose constructor argument makes it throw if a lock stays held too long.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(throwIfLockedTooLong: true);

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when LicenseResolver or RoleService is
    /// not registered, so construction fails fast in that case.
    /// </summary>
    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory, SqlDataSource databaseWriteDataSource)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        RoleService = serviceProvider.GetRequiredService<RoleService>();
        _databaseWriteDataSource = databaseWriteDataSource;
    }

    /// <summary>
    /// Marked Windows-only because it relies on Windows account lookup; the platform analyzer warns
    /// on calls made without a Windows guard.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Each user is handled and saved on its own. Lookup errors skip just that user, but an
        // exception from EditInAllServersAsync is not caught and ends the whole loop.
        foreach (var user in users)
        {
            // If the user name is empty or unknown, don't bother doing user lookup.
            if (user.Email.IsNullOrEmpty() || UserConstants.UNKNOWN_USER_NAME.EqualsIgnoreCase(user.Email))
            {
                continue;
            }

            string? samAccountName = null;
            string? newFirstName = null;
            string? newLastName = null;

            // Master accounts never get a directory lookup; only their identity provider type is
            // corrected and saved.
            if (AccountFlags.Of(user.FlagsValue).HasFlag(AccountFlagValue.Master))
            {
                // Domain master user must not be updated from domain, but the type must be the same.
                if (user.IdentityProviderType != ServerUserIdentityProviderType.CyveTorDomainMaster)
                {
                    user.IdentityProviderType = ServerUserIdentityProviderType.CyveTorDomainMaster;
                    await _userDatabase.EditInAllServersAsync(user, cancellationToken);
                    _logger.LogWarning("User {Name} was a domain master, but do not have the CyveTorDomainMaster identity provider type. Fixed.", user.ToDiagnosticsString());
                }

                continue;
            }

            // Deriving the SAM name and finding the principal share one try block. Any exception
            // is logged and the user is left untouched.
            try
            {
                samAccountName = CyveTorNames.GetSamAccountNameFromNameInDomain(user.Email);
                var windowsPrincipal = _windowsUserFinder.Find(samAccountName);

                if (windowsPrincipal == null)
                {
                    _logger.LogWarning("User {Name} was not found in windows user database", user.ToDiagnosticsString());
                    continue;
                }

                // A null GivenName or Surname still differs from a non-null stored name, so the
                // checks below would clear that field.
                newFirstName = windowsPrincipal.GivenName;
                newLastName = windowsPrincipal.Surname;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error updating real name for user {Name}", user.ToDiagnosticsString());
                continue;
            }

            // Holds the names of changed fields for the log and acts as the dirty flag. For
            // example, if only the surname differs, it holds one "  - LastName" line and the user
            // is saved once.
            var changedFields = new StringBuilder();

            // Every user that reaches this point is marked as coming from Active Directory.
            if (user.IdentityProviderType != ServerUserIdentityProviderType.ActiveDirectory)
            {
                user.IdentityProviderType = ServerUserIdentityProviderType.ActiveDirectory;
                changedFields.AppendLine("  - IdentityProviderType");
            }

            if (newFirstName != user.FirstName)
            {
                user.FirstName = newFirstName;
                changedFields.AppendLine("  - FirstName");
            }

            if (newLastName != user.LastName)
            {
                user.LastName = newLastName;
                changedFields.AppendLine("  - LastName");
            }

            if (changedFields.Length != 0)
            {
                // Only a diagnostic assert; it does not stop the save below.
                if (user.HasIdentityProviderConnection && samAccountName.IsNullOrEmpty())
                {
                    // Not a major issue but would log 100 lines per update
                    Verbose.Assert(false, $"Some users have no SAM Account Name. {user.ToDiagnosticsString()}. Sample DB query: select Id, DisplayedName, ServerUserIdentityProviderType, WindowsAccountSid from Users where Email LIKE '%example%' and ServerUserIdentityProviderType != 1");
                }

                await _userDatabase.EditInAllServersAsync(user, cancellationToken);

                _logger.LogInformation("User {Name} was updated. Values:\n{Values}", user.ToDiagnosticsString(), changedFields.ToString());
            }
        }
    }

    /// <summary>
    /// Loads all users once and works on that snapshot. Objects renamed or deleted earlier in the
    /// loop are the same instances that later duplicate searches see.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllAsync(cancellationToken);

        foreach (var user in users)
        {
            if (!user.HasIdentityProviderConnection || user.IsDeleted || user.Email.IsNullOrEmpty() || UserConstants.UNKNOWN_USER_NAME.EqualsIgnoreCase(user.Email))
            {
                continue;
            }

            string? samAccountName = null;

            try
            {
                samAccountName = CyveTorNames.GetSamAccountNameFromNameInDomain(user.Email);
                var windowsPrincipal = _windowsUserFinder.Find(samAccountName);

                if (windowsPrincipal == null)
                {
                    _logger.LogWarning("User {Name} was not found in windows user database", user.ToDiagnosticsString());
                    continue;
                }

                var oldCyveTorName = user.Name;
                // The candidate name is the principal's Name, then "@", then whatever
                // GetDomainFromNameInDomain returns for the old name. For example, principal Name
                // "X" and domain part "D" give "X@D".
                var newCyveTorName = windowsPrincipal.Name + "@" + CyveTorNames.GetDomainFromNameInDomain(oldCyveTorName);
                if (!newCyveTorName.EqualsIgnoreCase(oldCyveTorName))
                {
                    // The case-insensitive match runs over the whole snapshot, deleted users
                    // included. The current user cannot match, because its own name was just shown
                    // to differ.
                    var duplicates = users.Where(a => a.Name.EqualsIgnoreCase(newCyveTorName)).ToArray();
                    // A rename happens only when another record already holds the target name;
                    // otherwise the user keeps its current name.
                    if (!duplicates.IsAny())
                    {
                        continue;
                    }

                    user.Name = newCyveTorName;
                    
                    // Stops when the collision involves a specific development account, matched by
                    // email or name prefix. The throw is caught by the general catch below and
                    // logged, so nothing for this user is saved.
                    var devUserDuplicate = duplicates.FirstOrDefault(a => a.Id != user.Id && (a.Email == "EXAMPLE\\jdoe" || a.Name.StartsWith("jdoe@")));
                    if (devUserDuplicate != null)
                    {
                        throw new NotSupportedException("Do not migrate duplicated dev user");
                    }

                    // The renamed user is saved before the duplicates are changed. Between these
                    // writes, two stored records briefly share the same name.
                    await _userDatabase.EditInAllServersAsync(user, cancellationToken);

                    // Each duplicate frees the name with a suffix, gets a fresh 32-hex-digit
                    // ViewKey (format "N"), is soft-deleted and is saved.
                    foreach (var duplicate in duplicates)
                    {
                        duplicate.Name += "_DeletedByLdapSync";
                        duplicate.ViewKey = Guid.NewGuid().ToString("N");
                        SoftDeleteUser(duplicate, reason: "Duplicate by LDAP SAM account: " + samAccountName);
                        await _userDatabase.EditInAllServersAsync(duplicate, cancellationToken);
                    }

                    _logger.LogInformation("User {OldName} was renamed to {NewUsername}", oldCyveTorName, newCyveTorName);
                }
            }
            catch (IdentityNotMappedException)
            {
                _logger.LogInformation("User {User} is most likely a domain master", user.ToDiagnosticsString());
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking if the sam username has duplicates: {SamName}", samAccountName);
            }
        }
    }

    /// <summary>
    /// Sets the flag and logs only; the caller must persist the user itself.
    /// </summary>
    private void SoftDeleteUser(ServerUser user, string reason)
    {
        user.Deleted = true;
        _logger.LogInformation("User {Name} marked as deleted: {Reason}", user.ToDiagnosticsString(), reason);
    }

    /// <summary>
    /// A password can be reset only where the server keeps it, under CyveTor authentication.
    /// </summary>
    private Task<bool> IsUserAbleToResetPasswordOtherwiseAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_globalAppSettings.GetSnapshot().AuthenticationType() == "CyveTor");

    /// <summary>
    /// Delegates to AddAsync. A null result becomes a plain Exception with no message, so callers
    /// never receive null.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.AddAsync(cyveTorUser, cancellationToken);

        if (user == null)
        {
            throw new Exception();
        }

        return user;
    }
}
