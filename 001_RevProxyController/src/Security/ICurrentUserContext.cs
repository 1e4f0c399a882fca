using System.Security.Claims;
using RevProxy.Controller.Controllers;
using RevProxy.Controller.Data;
using RevProxy.Models;

namespace RevProxy.Controller.Security;

/// <summary>
/// The caller whose organization the tenant query filters use.
/// </summary>
public interface ICurrentUserContext
{
    bool IsCrossOrg { get; }
    Guid OrganizationId { get; }
}

/// <summary>
/// Reads the request's authenticated principal. With none (hosted services, or a request not yet
/// authenticated) the work is the system's own and sees every organization.
/// </summary>
public sealed class HttpCurrentUserContext : ICurrentUserContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpCurrentUserContext(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    private ClaimsPrincipal? Caller =>
        _httpContextAccessor.HttpContext?.User is { Identity.IsAuthenticated: true } user ? user : null;

    public bool IsCrossOrg => Caller is not { } caller
        || caller.IsInRole("RevProxy.PlatformAdmin")
        || UserPermissionsExtensions.DeriveFrom(UserController.ParseRolesClaim(caller)).HasFlag(UserPermissions.CanViewAllOrgs);

    public Guid OrganizationId =>
        Guid.TryParse(Caller?.FindFirst("org_id")?.Value, out var organizationId)
            ? organizationId
            : RevProxyDbContext.PlatformOrganizationId;
}
