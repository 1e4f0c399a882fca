/*
 * Returns the signed-in caller's identity for the admin UI. Role names come from the standard role
 * claims, while permissions are derived only from the numeric revproxy_roles claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RevProxy.Controller.Security;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Exposes the caller's own identity and derived roles/permissions so the admin UI can
/// gate UI elements. Role flags are read from the <c>revproxy_roles</c> claim.
/// </summary>
[ApiController]
[Authorize]
[Route("api/user")]
public sealed class UserController : ControllerBase
{
    [HttpGet("me")]
    public ActionResult<CurrentUserModel> GetCurrentUser()
    {
        // A null User falls back to an empty principal, which is unauthenticated and so gets 401.
        var principal = User ?? new ClaimsPrincipal();
        if (principal.Identity is null || !principal.Identity.IsAuthenticated)
        {
            return Unauthorized();
        }

        // These role names are reported as-is and do not feed the permission calculation.
        string[] roles = principal.FindAll(ClaimTypes.Role).Select(claim => claim.Value).ToArray();
        var rolesFlags = ParseRolesClaim(principal);
        var permissions = UserPermissionsExtensions.DeriveFrom(rolesFlags);

        // Subject tries NameIdentifier, then "sub", and otherwise becomes an empty string, so it
        // is never null; Name and Email may be null.
        return Ok(new CurrentUserModel
        {
            Subject = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value
                      ?? principal.FindFirst("sub")?.Value
                      ?? string.Empty,
            Name = principal.Identity.Name,
            Email = principal.FindFirst(ClaimTypes.Email)?.Value,
            Roles = roles,
            Permissions = permissions
        });
    }

    internal static UserRoles ParseRolesClaim(ClaimsPrincipal principal)
    {
        var claim = principal.FindFirst("revproxy_roles");
        if (claim is null)
        {
            return UserRoles.None;
        }

        // Only the first revproxy_roles claim is read. An integer value is cast directly, e.g. "3"
        // becomes (UserRoles)3, and a missing or non-integer value gives None.
        return int.TryParse(claim.Value, out var parsed)
            ? (UserRoles)parsed
            : UserRoles.None;
    }
}
