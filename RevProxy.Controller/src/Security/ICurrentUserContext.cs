using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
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

    /// <summary>
    /// The caller of a hub method, handed on by <see cref="CurrentUserHubFilter"/>.
    /// </summary>
    internal ClaimsPrincipal? HubCaller { get; set; }

    private ClaimsPrincipal? Caller =>
        (HubCaller ?? _httpContextAccessor.HttpContext?.User) is { Identity.IsAuthenticated: true } user ? user : null;

    public bool IsCrossOrg => Caller is not { } caller
        || caller.IsInRole("RevProxy.PlatformAdmin")
        || UserPermissionsExtensions.DeriveFrom(UserController.ParseRolesClaim(caller)).HasFlag(UserPermissions.CanViewAllOrgs);

    public Guid OrganizationId =>
        Guid.TryParse(Caller?.FindFirst("org_id")?.Value, out var organizationId)
            ? organizationId
            : RevProxyDbContext.PlatformOrganizationId;
}

/// <summary>
/// A hub method can run after the request that opened its connection has ended (long polling),
/// with no HttpContext; this hands the hub's own caller to the current user context instead.
/// </summary>
public sealed class CurrentUserHubFilter : IHubFilter
{
    public ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext invocationContext,
        Func<HubInvocationContext, ValueTask<object?>> next)
    {
        if (invocationContext.ServiceProvider.GetRequiredService<ICurrentUserContext>() is HttpCurrentUserContext currentUser)
        {
            currentUser.HubCaller = invocationContext.Context.User;
        }

        return next(invocationContext);
    }
}
