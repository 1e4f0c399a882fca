/*
 * Drives the controller's authentication and authorization through HTTP clients holding tokens
 * minted by ControllerFactory.CreateToken. It also unit-tests the pieces behind them: role
 * mapping, permission derivation and the per-request user context. Covered are sign-in by header
 * and by query value, role-based policies, organization scoping, token key and audience checks,
 * and the rate limiter's exempt paths.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using RevProxy.Controller.Data;
using RevProxy.Controller.Security;
using RevProxy.Models;

namespace RevProxy.Tests;

public sealed class SignInTests : IDisposable
{
    private readonly ControllerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task Me_returns_the_caller_with_permissions_from_revproxy_roles()
    {
        // revproxy_roles carries a number; the expected flags below equal the OrgAdmin row of
        // DeriveFrom_maps_each_role.
        var client = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.viewer"], revproxyRoles: "2"));

        var me = await client.GetFromJsonAsync<CurrentUserModel>("/api/user/me");

        Assert.Equal("user-1", me!.Subject);
        Assert.Equal("alice", me.Name);
        Assert.Equal("alice@example.test", me.Email);
        Assert.Contains("revproxy.viewer", me.Roles);
        Assert.Equal(
            UserPermissions.CanManageSites | UserPermissions.CanManageCertificates | UserPermissions.CanManageOrgUsers
            | UserPermissions.CanManageServiceAccounts | UserPermissions.CanReadAudit,
            me.Permissions);
        // A request with no token at all is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient(new()).GetAsync("/api/user/me")).StatusCode);
        // A value that does not parse as a number gives no permissions rather than an error.
        var unparsable = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.viewer"], revproxyRoles: "admin"));
        Assert.Equal(UserPermissions.None, (await unparsable.GetFromJsonAsync<CurrentUserModel>("/api/user/me"))!.Permissions);
    }

    [Fact]
    public async Task A_browser_hub_client_signs_in_with_the_access_token_query_value()
    {
        var anonymous = _factory.CreateClient(new());
        var token = ControllerFactory.CreateToken(["revproxy.viewer"]);

        // SignalR browser clients cannot set headers on WebSocket or server-sent-event requests,
        // so the token travels as access_token in the query. The same call without it is refused.
        var signedIn = await anonymous.PostAsync($"/hubs/access-log/negotiate?negotiateVersion=1&access_token={token}", null);
        var bare = await anonymous.PostAsync("/hubs/access-log/negotiate?negotiateVersion=1", null);

        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, bare.StatusCode);
    }

    [Fact]
    public async Task Policies_follow_the_mapped_roles_and_reject_foreign_tokens()
    {
        var region = await _factory.RegionAsync();
        var worker = await _factory.WorkerAsync(region.RegionId, "edge-1");
        var site = await _factory.SiteAsync();
        var route = new CreateRouteModel { ClusterId = site.Clusters[0].ClusterId };
        var viewer = _factory.CreateClientAs("revproxy.viewer");
        var operatorClient = _factory.CreateClientAs("revproxy.operator");

        // A viewer may read but not create routes; an operator may create routes but not delete
        // workers; an admin may delete workers.
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/workers")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync($"/api/sites/{site.SiteId}/routes", route)).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await operatorClient.PostAsJsonAsync($"/api/sites/{site.SiteId}/routes", route)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.DeleteAsync($"/api/workers/{worker.WorkerId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _factory.CreateClientAs("revproxy.admin").DeleteAsync($"/api/workers/{worker.WorkerId}")).StatusCode);

        // A token signed by an unknown key, or aimed at another audience, is refused with 401 even
        // though it carries the admin role.
        var otherKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "other" };
        var foreignKey = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.admin"], key: otherKey));
        var foreignAudience = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.admin"], audience: "someone-else"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await foreignKey.GetAsync("/api/workers")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await foreignAudience.GetAsync("/api/workers")).StatusCode);
    }

    [Fact]
    public async Task Callers_see_their_own_organization_and_platform_admins_see_all()
    {
        var organizationA = await _factory.OrganizationAsync("A");
        var organizationB = await _factory.OrganizationAsync("B");
        var region = await _factory.RegionAsync();
        var workerA = await _factory.WorkerAsync(region.RegionId, "a-1", organizationA);
        var workerB = await _factory.WorkerAsync(region.RegionId, "b-1", organizationB);
        var siteB = await _factory.SiteAsync(organizationB);
        var callerA = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.operator"], organizationId: organizationA));

        // Caller A sees only A's worker. B's worker and site answer 404 rather than 403, so the
        // reply does not tell whether they exist.
        var listA = await callerA.GetFromJsonAsync<PagedResultModel<WorkerStateModel>>("/api/workers");
        Assert.Equal([workerA.WorkerId], listA!.Items.Select(w => w.WorkerId));
        Assert.Equal(HttpStatusCode.NotFound, (await callerA.GetAsync($"/api/workers/{workerB.WorkerId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await callerA.GetAsync($"/api/sites/{siteB.SiteId}/upstream-cas")).StatusCode);

        // The admin role overrides scoping even with an org_id claim: both workers and B's site
        // are visible.
        var admin = _factory.CreateClientWithToken(ControllerFactory.CreateToken(["revproxy.admin"], organizationId: organizationA));
        var all = await admin.GetFromJsonAsync<PagedResultModel<WorkerStateModel>>("/api/workers");
        Assert.Equal(2, all!.Total);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/sites/{siteB.SiteId}/upstream-cas")).StatusCode);
    }

    [Fact]
    public async Task Rate_limit_rejects_the_third_request_but_never_health_or_worker_paths()
    {
        using var limited = new ControllerFactory();
        // Two permits per minute. The first two calls are 401, showing that rejected calls still
        // use up permits, and the third is 429.
        limited.Settings["RateLimiting:PermitsPerMinute"] = "2";
        var client = limited.CreateClient(new());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/user/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/user/me")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.GetAsync("/api/user/me")).StatusCode);
        // Health and worker paths keep answering 200 well past the limit.
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/worker/ca-chain")).StatusCode);
        }

        // The shared factory runs with 0, which turns the limiter off.
        var unlimited = _factory.CreateClient(new());
        for (var i = 0; i < 5; i++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await unlimited.GetAsync("/api/user/me")).StatusCode);
        }
    }

    [Fact]
    public async Task Role_mapping_adds_each_built_in_role_once()
    {
        // Default options, and a monitor that never raises change notifications.
        var transformation = new RoleMappingClaimsTransformation(new StaticOptionsMonitor<RoleMappingOptions>(new RoleMappingOptions()));
        var identity = new ClaimsIdentity(
            [new Claim("roles", "revproxy.admin"), new Claim("roles", "revproxy.operator"), new Claim("roles", "revproxy.viewer")],
            "test", "name", "roles");
        var principal = new ClaimsPrincipal(identity);

        // Running the transformation twice shows it is idempotent: each built-in role claim is
        // added only once.
        await transformation.TransformAsync(principal);
        await transformation.TransformAsync(principal);

        // revproxy.admin, operator and viewer map to PlatformAdmin, Operator and ReadOnlyViewer
        // respectively.
        foreach (var role in new[] { "RevProxy.PlatformAdmin", "RevProxy.Operator", "RevProxy.ReadOnlyViewer" })
        {
            Assert.True(principal.IsInRole(role));
            Assert.Single(identity.FindAll(claim => claim.Type == ClaimTypes.Role && claim.Value == role));
        }
    }

    [Theory]
    [InlineData(UserRoles.PlatformAdmin, (UserPermissions)0x7FF)]
    [InlineData(UserRoles.PlatformSupport, UserPermissions.CanViewAllOrgs | UserPermissions.CanReadAudit)]
    [InlineData(UserRoles.OrgAdmin, UserPermissions.CanManageSites | UserPermissions.CanManageCertificates
        | UserPermissions.CanManageOrgUsers | UserPermissions.CanManageServiceAccounts | UserPermissions.CanReadAudit)]
    [InlineData(UserRoles.OrgMember, UserPermissions.CanReadAudit)]
    [InlineData(UserRoles.None, UserPermissions.None)]
    public void DeriveFrom_maps_each_role(UserRoles roles, UserPermissions expected)
    {
        // Each role value maps to a fixed set of permission flags, and None maps to None.
        Assert.Equal(expected, UserPermissionsExtensions.DeriveFrom(roles));
    }

    [Fact]
    public void Current_user_reads_org_id_and_treats_no_caller_as_system_work()
    {
        var organizationId = Guid.NewGuid();
        var accessor = new HttpContextAccessor();
        // The context reads the accessor on each property access, which is why assigning
        // HttpContext later changes its answers.
        var context = new HttpCurrentUserContext(accessor);

        // With no HttpContext the caller is treated as system work, which may cross organizations.
        Assert.True(context.IsCrossOrg);

        accessor.HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("org_id", organizationId.ToString())], "test")),
        };
        // An org_id claim scopes the caller to that organization.
        Assert.False(context.IsCrossOrg);
        Assert.Equal(organizationId, context.OrganizationId);

        // With no org_id but this revproxy_roles value, the caller is cross-org and OrganizationId
        // falls back to the platform organization.
        accessor.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("revproxy_roles", "4")], "test"));
        Assert.True(context.IsCrossOrg);
        Assert.Equal(RevProxyDbContext.PlatformOrganizationId, context.OrganizationId);
    }

    /// <summary>
    /// A fixed-value IOptionsMonitor, so the transformation can be built without a host.
    /// </summary>
    private sealed class StaticOptionsMonitor<T>(T value) : IOptionsMonitor<T>
    {
        public T CurrentValue => value;
        public T Get(string? name) => value;
        public IDisposable? OnChange(Action<T, string?> listener) => null;
    }
}
