using RevProxy.Models;

namespace RevProxy.Controller.Security;

/// <summary>
/// Derives a user's effective <see cref="UserPermissions"/> from their
/// coarse <see cref="UserRoles"/>.
///
/// Mapping:
/// - <see cref="UserRoles.PlatformAdmin"/> carries every permission.
/// - <see cref="UserRoles.PlatformSupport"/> may view all organizations.
/// - <see cref="UserRoles.OrgAdmin"/> carries the organization
///   management permissions. Platform-admin permissions stay off.
/// - Every role carries the audit read permission.
/// </summary>
public static class UserPermissionsExtensions
{
    public static UserPermissions DeriveFrom(UserRoles roles)
    {
        var isAdmin = roles.HasFlag(UserRoles.PlatformAdmin);
        var isProjectOwner = roles.HasFlag(UserRoles.OrgAdmin);
        // An org admin is treated as an org member, so org admins always receive CanReadAudit below.
        var isProjectUser = roles.HasFlag(UserRoles.OrgMember) | isProjectOwner;
        var canReadAnyUser = isAdmin || roles.HasFlag(UserRoles.PlatformSupport);

        // Starts empty, so a value with no recognised flags gets no permissions at all.
        UserPermissions permissions = 0;

        if (isAdmin)
        {
            permissions |=
                UserPermissions.IsPlatformAdmin |
                UserPermissions.CanManageOrganizations |
                UserPermissions.CanManageJoinTokens |
                UserPermissions.CanManageRegions |
                UserPermissions.CanReplayOutbox;
        }

        if (canReadAnyUser)
        {
            permissions |= UserPermissions.CanViewAllOrgs;
        }

        // Admins receive the organization permissions too, even without the OrgAdmin flag.
        if (isProjectOwner || isAdmin)
        {
            permissions |=
                UserPermissions.CanManageSites |
                UserPermissions.CanManageCertificates |
                UserPermissions.CanManageOrgUsers |
                UserPermissions.CanManageServiceAccounts;
        }

        // PlatformSupport alone gets CanReadAudit through canReadAnyUser; a value with none
        // of these flags still gets nothing.
        if (isProjectUser || canReadAnyUser)
        {
            permissions |= UserPermissions.CanReadAudit;
        }

        return permissions;
    }
}
