using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Models;

namespace RevProxy.Controller.Realtime;

/// <summary>
/// SignalR hub for the "Live tail" panel on the AccessLog page. This hub tracks
/// per-connection filter state in <see cref="AccessLogSubscriptionRegistry"/> and is
/// otherwise inert.
/// </summary>
/// <remarks>
/// Client → server contract:
///
///   await connection.invoke("subscribe", { siteId: "<guid>", filter: { ... } });
///   await connection.invoke("unsubscribe");
///
/// `filter` is null/omitted to stream every entry for the site.
/// </remarks>
[Authorize(Policy = "RevProxy.ReadOnlyViewer")]
public sealed class AccessLogStreamHub : Hub
{
    private readonly AccessLogSubscriptionRegistry _registry;
    private readonly RevProxyDbContext _dbContext;
    private readonly ILogger<AccessLogStreamHub> _logger;

    public AccessLogStreamHub(
        AccessLogSubscriptionRegistry registry,
        RevProxyDbContext dbContext,
        ILogger<AccessLogStreamHub> logger)
    {
        _registry = registry;
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Subscribe(Guid siteId, AccessLogFilter? filter)
    {
        // Subscription depends only on the site id existing; the HubException message below is
        // sent to the calling client.
        var siteAccessible = await _dbContext.Sites
            .AnyAsync(s => s.SiteId == siteId);

        if (!siteAccessible)
        {
            throw new HubException($"Site {siteId:N} not found or not accessible to this user.");
        }

        // Reached only after the site check passes, so an unknown site never gets a registry
        // entry.
        _registry.Set(Context.ConnectionId, siteId, filter);
        // A null filter or null StatusClasses is logged as "all", and a missing path substring as
        // empty.
        _logger.LogDebug(
            "AccessLogStreamHub subscription set: connection {ConnectionId}, site {SiteId}, statusClasses=[{Classes}], pathSubstring='{Path}'.",
            Context.ConnectionId, siteId,
            filter?.StatusClasses is { } classes ? string.Join(",", classes) : "all",
            filter?.PathSubstring ?? string.Empty);
    }

    public Task Unsubscribe()
    {
        _registry.Remove(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Covers clients that drop without calling unsubscribe, so entries do not outlive their
        // connection.
        _registry.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
