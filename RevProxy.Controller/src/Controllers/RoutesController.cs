/*
 * Exposes create, update and delete endpoints for the routes of one site, and each endpoint
 * follows the same sequence: load the site, run the generation check, validate, change the tracked
 * entities, bump the site's ConfigGeneration, record an audit entry and queue a site-changed
 * notice, then save once and set the site ETag. All writes and queued records go through a single
 * SaveChangesAsync at the end, so a request that fails any check returns before anything is added,
 * modified or removed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Services;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Every action requires the RevProxy.Operator policy, and the guid route constraint means a
/// non-guid siteId segment never reaches these actions.
/// </summary>
[ApiController]
[Authorize(Policy = "RevProxy.Operator")]
[Route("api/sites/{siteId:guid}/routes")]
public sealed class RoutesController : SiteResourceControllerBase
{
    public RoutesController(RevProxyDbContext dbContext, INotificationPublisher notificationPublisher)
        : base(dbContext, notificationPublisher)
    {
    }

    [HttpPost]
    public async Task<ActionResult<RouteModel>> CreateRoute(Guid siteId, CreateRouteModel model, CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        // A non-null result from CheckGeneration is returned as it is, before any cluster or route
        // lookup, so a refused request changes nothing.
        var generationCheck = CheckGeneration(site.ConfigGeneration);
        if (generationCheck is not null)
        {
            return generationCheck;
        }

        // The cluster is looked up only among this site's clusters, so a ClusterId that exists
        // under another site gets a 400 instead of being linked across sites.
        var cluster = site.Clusters.FirstOrDefault(cluster => cluster.ClusterId == model.ClusterId);
        if (cluster is null)
        {
            return Problem("Route cluster must belong to the same site.", statusCode: StatusCodes.Status400BadRequest);
        }

        // A disabled route may point at a cluster with no enabled destination; only an enabled
        // route needs one.
        if (model.IsEnabled && !SiteValidator.ClusterHasEnabledDestination(cluster))
        {
            return Problem(
                "Enabled route requires its cluster to have at least one enabled destination.",
                statusCode: StatusCodes.Status400BadRequest);
        }

        // A non-null result is the error to send back; otherwise routeHosts holds the normalized
        // hosts that are stored on the entity.
        if (TryNormalizeRouteHosts(model.Hosts, out var routeHosts) is { } hostError)
        {
            return hostError;
        }

        var route = new RouteEntity
        {
            SiteId = siteId,
            ClusterId = model.ClusterId,
            MatchPath = model.MatchPath,
            Hosts = routeHosts,
            Order = model.Order,
            IsEnabled = model.IsEnabled
        };

        DbContext.Routes.Add(route);
        // The increment comes before SaveChangesAsync, so the new generation is stored in the same
        // save as the new route.
        site.ConfigGeneration++;
        AddAudit("create", "route", route.RouteId);
        EnqueueSiteChanged(site);

        await DbContext.SaveChangesAsync(cancellationToken);
        // Runs only after the save succeeds; if SaveChangesAsync throws, no ETag is set.
        SetSiteETag(site);
        return Created($"/api/sites/{siteId}/routes/{route.RouteId}", route.ToModel());
    }

    [HttpPut("{routeId:guid}")]
    public async Task<ActionResult<RouteModel>> UpdateRoute(Guid siteId, Guid routeId, UpdateRouteModel model, CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        var generationCheck = CheckGeneration(site.ConfigGeneration);
        if (generationCheck is not null)
        {
            return generationCheck;
        }

        // Searching site.Routes rather than every route means a routeId that belongs to another
        // site gives 404.
        var route = site.Routes.FirstOrDefault(route => route.RouteId == routeId);
        if (route is null)
        {
            return NotFound();
        }

        var cluster = site.Clusters.FirstOrDefault(cluster => cluster.ClusterId == model.ClusterId);
        if (cluster is null)
        {
            return Problem("Route cluster must belong to the same site.", statusCode: StatusCodes.Status400BadRequest);
        }

        if (model.IsEnabled && !SiteValidator.ClusterHasEnabledDestination(cluster))
        {
            return Problem(
                "Enabled route requires its cluster to have at least one enabled destination.",
                statusCode: StatusCodes.Status400BadRequest);
        }

        if (TryNormalizeRouteHosts(model.Hosts, out var routeHosts) is { } hostError)
        {
            return hostError;
        }

        // Every check above runs before these assignments, so a rejected update leaves the tracked
        // route unchanged.
        route.ClusterId = model.ClusterId;
        route.MatchPath = model.MatchPath;
        route.Hosts = routeHosts;
        route.Order = model.Order;
        route.IsEnabled = model.IsEnabled;
        
        site.ConfigGeneration++;
        AddAudit("update", "route", route.RouteId);
        EnqueueSiteChanged(site);

        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);
        return Ok(route.ToModel());
    }

    [HttpDelete("{routeId:guid}")]
    public async Task<IActionResult> DeleteRoute(Guid siteId, Guid routeId, CancellationToken cancellationToken)
    {
        var site = await SitesQuery().FirstOrDefaultAsync(site => site.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        var generationCheck = CheckGeneration(site.ConfigGeneration);
        if (generationCheck is not null)
        {
            return generationCheck;
        }

        var route = site.Routes.FirstOrDefault(route => route.RouteId == routeId);
        if (route is null)
        {
            return NotFound();
        }

        // Deleting needs no cluster or destination checks, but the site generation still advances,
        // and the audit and notice are still recorded, as in create and update.
        DbContext.Routes.Remove(route);
        site.ConfigGeneration++;
        AddAudit("delete", "route", route.RouteId);
        EnqueueSiteChanged(site);

        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);
        return NoContent();
    }
}
