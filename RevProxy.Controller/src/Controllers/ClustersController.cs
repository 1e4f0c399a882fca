/*
 * Handles create, update and delete requests for a site's clusters, all in the same order: load
 * the site, return 404 if it is absent, let CheckGeneration reject the request against the site's
 * ConfigGeneration, apply the change, bump the generation, add an audit entry, enqueue a
 * site-changed notice, save, then set the site ETag. When any check fails, the action returns
 * early without modifying anything.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Services;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Binds cluster (upstream) definitions to a site and reports changes to subscribed agents.
/// </summary>
[ApiController]
[Authorize(Policy = "RevProxy.Operator")]
[Route("api/sites/{siteId:guid}/clusters")]
public sealed class ClustersController : SiteResourceControllerBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ClustersController"/> class.
    /// </summary>
    public ClustersController(RevProxyDbContext dbContext, INotificationPublisher notificationPublisher)
        : base(dbContext, notificationPublisher)
    {
    }

    /// <summary>
    /// Creates a cluster and its destinations under the specified site and notifies agents.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<ClusterModel>> CreateCluster(
        Guid siteId,
        CreateClusterModel model,
        CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        // CheckGeneration runs before any change, so a rejected request leaves the site and its
        // clusters untouched. A non-null result is returned to the caller as is.
        var concurrencyFailure = CheckGeneration(site.ConfigGeneration);
        if (concurrencyFailure is not null)
        {
            return concurrencyFailure;
        }

        // Each submitted destination becomes a new DestinationEntity that carries only its
        // address, enabled flag and weight. An empty Destinations list gives a cluster with no
        // destinations.
        var cluster = new ClusterEntity
        {
            SiteId = siteId,
            Name = model.Name,
            LoadBalancingPolicy = model.LoadBalancingPolicy,
            Destinations = model.Destinations.Select(destination => new DestinationEntity
            {
                Address = destination.Address,
                IsEnabled = destination.IsEnabled,
                Weight = destination.Weight
            }).ToList()
        };

        DbContext.Clusters.Add(cluster);
        // The generation rises by one for each successful change, for example from 7 to 8. It is
        // stored by the same SaveChangesAsync call as the new cluster.
        site.ConfigGeneration++;
        AddAudit("create", "cluster", cluster.ClusterId);
        EnqueueSiteChanged(site);
        await DbContext.SaveChangesAsync(cancellationToken);
        // SetSiteETag runs only after the save completes, so it sees the site with its incremented
        // generation already persisted. If the save throws, no ETag is set.
        SetSiteETag(site);

        // The Location path and the response body both use cluster.ClusterId as read after the
        // save.
        return Created($"/api/sites/{siteId}/clusters/{cluster.ClusterId}", cluster.ToModel());
    }

    /// <summary>
    /// Updates a cluster's name and load-balancing policy.
    /// </summary>
    [HttpPut("{clusterId:guid}")]
    public async Task<ActionResult<ClusterModel>> UpdateCluster(
        Guid siteId,
        Guid clusterId,
        UpdateClusterModel model,
        CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        var concurrencyFailure = CheckGeneration(site.ConfigGeneration);
        if (concurrencyFailure is not null)
        {
            return concurrencyFailure;
        }

        // The lookup searches only this site's Clusters, so a cluster id that belongs to another
        // site gives 404 here.
        var cluster = site.Clusters.FirstOrDefault(cluster => cluster.ClusterId == clusterId);
        if (cluster is null)
        {
            return NotFound();
        }

        // Only the name and load-balancing policy change; the cluster's destinations are left as
        // they are.
        cluster.Name = model.Name;
        cluster.LoadBalancingPolicy = model.LoadBalancingPolicy;

        site.ConfigGeneration++;
        AddAudit("update", "cluster", cluster.ClusterId);
        EnqueueSiteChanged(site);
        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);

        return Ok(cluster.ToModel());
    }

    /// <summary>
    /// Deletes a cluster; fails while any route still references it.
    /// </summary>
    [HttpDelete("{clusterId:guid}")]
    public async Task<IActionResult> DeleteCluster(Guid siteId, Guid clusterId, CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        var concurrencyFailure = CheckGeneration(site.ConfigGeneration);
        if (concurrencyFailure is not null)
        {
            return concurrencyFailure;
        }

        var cluster = site.Clusters.FirstOrDefault(cluster => cluster.ClusterId == clusterId);
        if (cluster is null)
        {
            return NotFound();
        }

        // Any route of this site that still points at the cluster blocks deletion with 409
        // Conflict. This happens before anything is removed or the generation is bumped.
        if (site.Routes.Any(route => route.ClusterId == clusterId))
        {
            return Problem("Cluster is referenced by one or more routes.", statusCode: StatusCodes.Status409Conflict);
        }

        DbContext.Clusters.Remove(cluster);
        site.ConfigGeneration++;
        AddAudit("delete", "cluster", cluster.ClusterId);
        EnqueueSiteChanged(site);
        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);

        return NoContent();
    }
}
