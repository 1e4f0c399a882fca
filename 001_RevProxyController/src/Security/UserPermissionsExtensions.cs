using RevProxy.Models;

namespace RevProxy.Controller.Security;

/// <summary>
/// Derives a user's effective <see cref="UserPermissions"/> from their
/// coarse <see cref="UserRoles"/>.
///
/// Mapping:
/// - <see cref="UserRoles.Administrator"/> carries every permission.
/// - <see cref="UserRoles.PartialAdministrator"/> may read any user.
/// - <see cref="UserRoles.ProjectOwner"/> carries the per-environment
///   management permissions. Platform-admin permissions stay off.
/// - Every role carries the shared settings read permission.
/// </summary>
public static class UserPermissionsExtensions
{
    public static UserPermissions DeriveFrom(UserRoles roles)
    {
        var isAdmin = roles.HasFlag(UserRoles.Administrator);
        var isProjectOwner = roles.HasFlag(UserRoles.ProjectOwner);
        // An owner is treated as a project user, so owners always receive SettingsRead below.
        var isProjectUser = roles.HasFlag(UserRoles.ProjectUser) | isProjectOwner;
        var canReadAnyUser = isAdmin || roles.HasFlag(UserRoles.PartialAdministrator);

        // Starts empty, so a value with no recognised flags gets no permissions at all.
        UserPermissions permissions = 0;

        if (isAdmin)
        {
            permissions |=
                UserPermissions.TemplatesRead |
                UserPermissions.TemplatesWrite |
                UserPermissions.UsersRead |
                UserPermissions.UsersWrite |
                UserPermissions.ReleasesPublish;
        }

        if (canReadAnyUser)
        {
            permissions |= UserPermissions.UsersReadAny;
        }

        // Admins receive the environment permissions too, even without the ProjectOwner flag.
        if (isProjectOwner || isAdmin)
        {
            permissions |=
                UserPermissions.SettingsWriteDraft |
                UserPermissions.OverridesManage |
                UserPermissions.EnvironmentsManage |
                UserPermissions.CertificatesImport;
        }

        // PartialAdministrator alone gets SettingsRead through canReadAnyUser; a value with none
        // of these flags still gets nothing.
        if (isProjectUser || canReadAnyUser)
        {
            permissions |= UserPermissions.SettingsRead;
        }

        return permissions;
    }
}
