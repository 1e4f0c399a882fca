/*
 * Gives site-management controllers shared helpers built on a database context and a notification
 * publisher passed in by subclasses. AddAudit stages audit rows on the context without saving
 * them, and EnqueueSiteChanged queues hints that carry the site's configuration generation.
 * Optimistic concurrency uses the If-Match header: CheckGeneration compares it with the current
 * generation, and SetSiteETag sends the generation back. The validation and normalization helpers
 * return null on success, or a Problem result that the calling action can return as is.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using RevProxy.Controller.Data;
using RevProxy.Controller.Services;
using RevProxy.Models;
using RevProxy.Models.Validation;

namespace RevProxy.Controller.Controllers;

/// <summary>Shared persistence and response helpers for site-backed management APIs.</summary>
public abstract class SiteResourceControllerBase : ControllerBase
{
    protected SiteResourceControllerBase(RevProxyDbContext dbContext, INotificationPublisher notificationPublisher)
    {
        DbContext = dbContext;
        NotificationPublisher = notificationPublisher;
    }

    protected RevProxyDbContext DbContext { get; }
    protected INotificationPublisher NotificationPublisher { get; }

    /// <summary>
    /// Eager-loads the region, routes, clusters with their destinations, and upstream certificate
    /// authorities, so callers get the full site graph without further loads.
    /// </summary>
    protected IQueryable<SiteEntity> SitesQuery() => DbContext.Sites
        .Include(site => site.Region)
        .Include(site => site.Routes)
        .Include(site => site.Clusters)
        .ThenInclude(cluster => cluster.Destinations)
        .Include(site => site.UpstreamCertificateAuthorities);

    protected void AddAudit(string operation, string resourceType, Guid resourceId)
    {
        DbContext.AuditEvents.Add(new AuditEventEntity
        {
            Actor = User?.Identity?.Name ?? "development",
            Operation = operation,
            ResourceType = resourceType,
            ResourceId = resourceId.ToString()
        });
    }

    protected void EnqueueSiteChanged(SiteEntity site)
    {
        NotificationPublisher.Enqueue(new NotificationHintModel
        {
            EventType = NotificationEventTypeModel.SiteConfigUpdated,
            SiteId = site.SiteId,
            CertificateId = null,
            Generation = site.ConfigGeneration
        });
    }

    protected ObjectResult? CheckGeneration(long currentGeneration)
    {
        // A missing header, or no HttpContext at all, skips the check and lets the write proceed.
        if (HttpContext is null || !Request.Headers.TryGetValue(OptimisticConcurrency.IfMatchHeader, out var ifMatch))
        {
            return null;
        }

        if (!OptimisticConcurrency.TryParseIfMatch(ifMatch, out var requestedGeneration))
        {
            return Problem("If-Match header value is not a valid generation.", statusCode: StatusCodes.Status400BadRequest);
        }

        if (requestedGeneration == currentGeneration)
        {
            return null;
        }

        // Sending the current ETag with the 409 lets the client retry against it. For example,
        // If-Match naming 5 while the site is at 6 gives a 409 whose ETag carries 6.
        Response.Headers.ETag = OptimisticConcurrency.FormatETag(currentGeneration);
        return Problem($"Site generation mismatch: expected {requestedGeneration}, current {currentGeneration}.", statusCode: StatusCodes.Status409Conflict);
    }

    protected void SetSiteETag(SiteEntity site)
    {
        // Without an HttpContext there is no response to set a header on.
        if (HttpContext is null)
        {
            return;
        }

        Response.Headers.ETag = OptimisticConcurrency.FormatETag(site.ConfigGeneration);
    }

    protected async Task<ActionResult?> ValidateRegionIdAsync(Guid? regionId, CancellationToken cancellationToken)
    {
        // A null region id is accepted; only a given id must exist.
        if (!regionId.HasValue)
        {
            return null;
        }

        if (!await DbContext.Regions.AnyAsync(r => r.RegionId == regionId.Value, cancellationToken))
        {
            return Problem($"Region '{regionId.Value}' does not exist. Create it on the Regions page first.", statusCode: StatusCodes.Status400BadRequest);
        }

        return null;
    }

    protected static string? NormalizeOptionalText(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Lowercasing before Distinct makes the case-insensitive comparer redundant but harmless;
    /// "A.com" and "a.COM" both become "a.com".
    /// </summary>
    protected static List<string> NormalizeHosts(IEnumerable<string> hosts) => hosts
        .Where(host => !string.IsNullOrWhiteSpace(host))
        .Select(host => host.Trim().ToLowerInvariant())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    protected ActionResult? TryNormalizeRouteHosts(IEnumerable<string> routeHosts, out List<string> normalized)
    {
        // Materializes the sequence at most once, so Count and the later pass do not enumerate the
        // source twice.
        var list = routeHosts as IReadOnlyCollection<string> ?? routeHosts.ToList();
        if (list.Count == 0)
        {
            // An empty list returns an empty result without running host validation.
            normalized = [];
            return null;
        }

        return TryNormalizeHostNames(list, out normalized);
    }

    protected ActionResult? TryNormalizeHostNames(IEnumerable<string> hosts, out List<string> normalized)
    {
        normalized = [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Blank entries are skipped. The first host that fails validation stops the loop with a
        // 400, and the hosts already normalized stay in the out list.
        foreach (var host in hosts)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                continue;
            }

            if (!HostNameValidator.TryNormalize(host, out var value, out var error))
            {
                return Problem(error, statusCode: StatusCodes.Status400BadRequest);
            }

            // Duplicates are found after normalization, so two inputs that normalize to the same
            // value keep only the first, in input order.
            if (seen.Add(value))
            {
                normalized.Add(value);
            }
        }

        return null;
    }
}
