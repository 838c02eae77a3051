namespace Oblatix.CyveTor.Server.Users;

using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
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
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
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

    /// <summary>
    /// This service always reports that users are editable.
    /// </summary>
    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(throwIfLockedTooLong: true);

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory)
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
        // The license resolver is taken from the service provider at construction, so it must be
        // registered before this service is resolved.
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    }

    /// <summary>
    /// Dependent data is removed first and the user row last, so no step runs against a user record
    /// that is already gone. If a step throws, the later steps are skipped and the user row stays.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _screenshotsDiagnosticsService.RemovePendingScreenshotsForUserAsync(userId, cancellationToken);

        await _leaveService.DeleteLeavePlansAndRequestsForUserAsync(userId, cancellationToken);

        await _tagCombinationListDatabase.RemoveTagCombinationListsForUserAsync(userId, cancellationToken);

        await _annualLeaveDatabase.RemoveAsync(forUserId: userId, cancellationToken);

        await _timelineService.DeleteTimelinesForUserAsync(userId, cancellationToken);

        await _userDatabase.DeleteUserAddInsDataAsync(forUserId: userId, cancellationToken);

        await _userDatabase.DeleteAsync(id: userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _leaveService.RemoveAllDeletedUserReferencesAsync(cancellationToken);

        await _tagCombinationListDatabase.RemoveTagCombinationListsForAllDeletedUsersAsync(cancellationToken);

        var assignmentUpdater = _assignmentUpdaterFactory();
        await assignmentUpdater.RemoveDeletedUsersAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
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

            // Master accounts are never overwritten from the directory. Only their identity
            // provider type is forced, and it is saved only when it differs.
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

            // A lookup failure for one user is logged and skipped, so the rest of the batch is
            // still processed.
            try
            {
                samAccountName = CyveTorNames.GetSamAccountNameFromNameInDomain(user.Email);
                var windowsPrincipal = _windowsUserFinder.Find(samAccountName);

                if (windowsPrincipal == null)
                {
                    _logger.LogWarning("User {Name} was not found in windows user database", user.ToDiagnosticsString());
                    continue;
                }

                newFirstName = windowsPrincipal.GivenName;
                newLastName = windowsPrincipal.Surname;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error updating real name for user {Name}", user.ToDiagnosticsString());
                continue;
            }

            // The builder serves two purposes. Its length decides whether anything changed, and
            // its text lists the changed fields in the log. Unchanged users cause no database
            // write.
            var needsUpdate = new StringBuilder();

            if (user.IdentityProviderType != ServerUserIdentityProviderType.ActiveDirectory)
            {
                user.IdentityProviderType = ServerUserIdentityProviderType.ActiveDirectory;
                needsUpdate.AppendLine("  - IdentityProviderType");
            }

            // Null from the directory counts as a value too. A given name missing in the directory
            // clears the stored one.
            if (newFirstName != user.FirstName)
            {
                user.FirstName = newFirstName;
                needsUpdate.AppendLine("  - FirstName");
            }

            if (newLastName != user.LastName)
            {
                user.LastName = newLastName;
                needsUpdate.AppendLine("  - LastName");
            }

            if (needsUpdate.Length != 0)
            {
                // This only asserts and does not stop the save below.
                if (user.HasIdentityProviderConnection && samAccountName.IsNullOrEmpty())
                {
                    // Not a major issue but would log 100 lines per update
                    Verbose.Assert(false, $"Some users have no SAM Account Name. {user.ToDiagnosticsString()}. Sample DB query: select Id, DisplayedName, ServerUserIdentityProviderType, WindowsAccountSid from Users where Email LIKE '%example%' and ServerUserIdentityProviderType != 1");
                }

                await _userDatabase.EditInAllServersAsync(user, cancellationToken);

                _logger.LogInformation("User {Name} was updated. Values:\n{Values}", user.ToDiagnosticsString(), needsUpdate.ToString());
            }
        }
    }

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
                var newCyveTorName = windowsPrincipal.Name + "@" + CyveTorNames.GetDomainFromNameInDomain(oldCyveTorName);
                if (!newCyveTorName.EqualsIgnoreCase(oldCyveTorName))
                {
                    // Duplicates are searched in the list loaded at the start, not re-read.
                    // Renames made earlier in this loop are seen only through the shared objects
                    // in that list.
                    var duplicates = users.Where(a => a.Name.EqualsIgnoreCase(newCyveTorName)).ToArray();
                    if (!duplicates.IsAny())
                    {
                        continue;
                    }

                    user.Name = newCyveTorName;
                    
                    // This exception is caught by the general handler below and logged. The loop
                    // then continues with the next user. This user's rename is not saved, because
                    // the save happens after this check.
                    var devUserDuplicate = duplicates.FirstOrDefault(a => a.Id != user.Id && (a.Email == "EXAMPLE\\jdoe" || a.Name.StartsWith("jdoe@")));
                    if (devUserDuplicate != null)
                    {
                        throw new NotSupportedException("Do not migrate duplicated dev user");
                    }

                    // The renamed user is saved before any duplicate is soft-deleted. A failure
                    // while handling the duplicates leaves the rename in place.
                    await _userDatabase.EditInAllServersAsync(user, cancellationToken);

                    foreach (var duplicate in duplicates)
                    {
                        // Each duplicate gets a suffixed name and a fresh view key before the soft
                        // delete, so it no longer matches the new name or the old key.
                        duplicate.Name += "_DeletedByLdapSync";
                        duplicate.ViewKey = Guid.NewGuid().ToString("N");
                        SoftDeleteUser(duplicate, reason: "Duplicate by LDAP SAM account: " + samAccountName);
                        await _userDatabase.EditInAllServersAsync(duplicate, cancellationToken);
                    }

                    _logger.LogInformation("User {OldName} was renamed to {NewVsername}", oldCyveTorName, newCyveTorName);
                }
            }
            catch (IdentityNotMappedException e)
            {
                _logger.LogInformation("User {User} is most likely a domain master", user.ToDiagnosticsString());
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking if the sam username has duplicates: {SamName}", samAccountName);
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var result = new List<ServerUser>();
        // Sources are processed one at a time, and the result keeps their order, one user per
        // source. Repeated sources yield the same stored user, not a second account.
        foreach (var userSource in userSources)
        {
            result.Add((await GetOrCreateUserAsync(userSource, cancellationToken)).User);
        }

        return result.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // This returns null whenever the source has no identity provider connection or no email.
        // Such sources always go down the creation path.
        var user = await GetAsync(userSource, cancellationToken);

        var isNew = false;

        if (user == null)
        {
            // Lock to prevent creation of 2 accounts for a single user
            user = await _getOrCreateUserLock.ExecuteAsync(userSource.Email!, async () =>
            {
                // try again after lock
                var user = await GetAsync(userSource, cancellationToken);

                if (user == null) // still missing
                {
                    user = await CreateUserAsync(userSource, cancellationToken);
                    // isNew is set only on this path, so a caller that found the account after the
                    // lock gets false.
                    isNew = true;
                }
                return user;
            });
        }

        return new GetOrCreateUserResult(user, isNew);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        ServerUser? user = null;
        if (userSource.HasIdentityProviderConnection && userSource.Email != null)
        {
            user = await _userDatabase.GetByEmailAsync(userSource.Email, cancellationToken);
        }

        return user;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.AddAsync(cyveTorUser, cancellationToken);

        // A null result from the database is turned into an exception, so callers never receive a
        // null user.
        if (user == null)
        {
            throw new Exception();
        }

        return user;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var serverUser = new ServerUser();
        var result = await _windowsUserFinder.GetUserSource(user.Email!);
        serverUser.FirstName = result.FirstName;
        serverUser.LastName = result.LastName;
        serverUser.Email = result.Email;
        serverUser.IdentityProviderType = result.HasIdentityProviderConnection ? ServerUserIdentityProviderType.ActiveDirectory : ServerUserIdentityProviderType.CyveTorLocal;
        
        // The account SID from the directory result is required here. A missing SID is not checked
        // before this call.
        var distinguishedName = _windowsUserFinder.GetDistinguishedName(result.WindowsAccountSid!);
        serverUser.WindowsDistinguishedName = distinguishedName;

        var ouPath = distinguishedName.GetOrganizationalUnitFromDistinguishedName();
        _logger.LogInformation("When user is unlocked, the OU is {Ou} for user {SamAccountName} ", ouPath, result.Email);
        // Without an organizational unit the method throws before anything is written, so no
        // account is unlocked without an OU.
        if (ouPath != null)
        {
            serverUser.ActiveDirectoryOrganizationalUnitName = ouPath;
        }
        else
        {
            throw new Exception();
        }

        // The unlock writes the new record built from directory data only. Fields of the stored
        // user that are not set above are not carried over.
        await _userDatabase.UnlockAsync(serverUser, UserPasswordIsReversedHashed.Always, cancellationToken);

        return serverUser;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // The record sent to LockAsync carries only the email, the provider type and an empty
        // distinguished name. The provider type comes from the license, not from the stored user.
        var serverUser = new ServerUser();
        serverUser.Email = user.Email;
        serverUser.IdentityProviderType = _licenseReader.HasActiveDirectoryAuth ? ServerUserIdentityProviderType.ActiveDirectory : ServerUserIdentityProviderType.CyveTorLocal;
        serverUser.WindowsDistinguishedName = string.Empty;

        await _userDatabase.LockAsync(serverUser, cancellationToken);

        return serverUser;
    }
}
