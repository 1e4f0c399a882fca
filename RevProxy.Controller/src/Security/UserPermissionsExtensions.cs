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
        var isOrgAdmin = roles.HasFlag(UserRoles.OrgAdmin);
        // An org admin is treated as an org member, so org admins always receive CanReadAudit below.
        var isOrgMember = roles.HasFlag(UserRoles.OrgMember) | isOrgAdmin;
        var canViewAllOrgs = isAdmin || roles.HasFlag(UserRoles.PlatformSupport);

        // Starts empty, so a value with no recognised flags gets no permissions at all.
        UserPermissions permissions = UserPermissions.None;

        if (isAdmin)
        {
            permissions |=
                UserPermissions.IsPlatformAdmin |
                UserPermissions.CanManageOrganizations |
                UserPermissions.CanManageJoinTokens |
                UserPermissions.CanManageRegions |
                UserPermissions.CanReplayOutbox;
        }

        if (canViewAllOrgs)
        {
            permissions |= UserPermissions.CanViewAllOrgs;
        }

        // Admins receive the organization permissions too, even without the OrgAdmin flag.
        if (isOrgAdmin || isAdmin)
        {
            permissions |=
                UserPermissions.CanManageSites |
                UserPermissions.CanManageCertificates |
                UserPermissions.CanManageOrgUsers |
                UserPermissions.CanManageServiceAccounts;
        }

        // PlatformSupport alone gets CanReadAudit through canViewAllOrgs; a value with none
        // of these flags still gets nothing.
        if (isOrgMember || canViewAllOrgs)
        {
            permissions |= UserPermissions.CanReadAudit;
        }

        return permissions;
    }
}
