/*
 * Serves a read-only HTTP API over worker records, plus an admin-only delete that decommissions a
 * worker. Listing stacks optional filters on an EF Core query, orders by region and worker name,
 * then pages and maps each entity to a model. Decommissioning finds the worker, revokes every
 * certificate stored for it through the revocation cache, stamps the decommission time if unset,
 * and adds an audit event, saving the database changes in one call at the end.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RevProxy.Models;
using RevProxy.Controller.Data;
using RevProxy.Controller.Security;

namespace RevProxy.Controller.Controllers;

[ApiController]
[Route("api/workers")]
[Authorize(Policy = "RevProxy.ReadOnlyViewer")]
public sealed class WorkersController : ControllerBase
{
    private readonly RevProxyDbContext _dbContext;
    private readonly IWorkerCertificateRevocationCache _revocationCache;

    public WorkersController(RevProxyDbContext dbContext, IWorkerCertificateRevocationCache revocationCache)
    {
        _dbContext = dbContext;
        _revocationCache = revocationCache;
    }

    [HttpGet]
    public async Task<ActionResult<PagedResultModel<WorkerStateModel>>> GetWorkers(
        [FromQuery] Guid? regionId,
        [FromQuery] string? pool,
        [FromQuery] WorkerStatusModel? status,
        [FromQuery] bool? includeDecommissioned,
        [FromQuery] int? skip,
        [FromQuery] int? take,
        CancellationToken cancellationToken)
    {
        IQueryable<WorkerEntity> query = _dbContext.Workers
            .Include(worker => worker.Region);

        // Decommissioned workers are hidden unless includeDecommissioned is exactly true; null and
        // false both exclude them.
        if (includeDecommissioned != true)
        {
            query = query.Where(worker => worker.DecommissionedAt == null);
        }

        if (regionId.HasValue)
        {
            query = query.Where(worker => worker.RegionId == regionId.Value);
        }

        // A null, empty or whitespace pool means no pool filter, not a match on a blank pool name.
        if (!string.IsNullOrWhiteSpace(pool))
        {
            query = query.Where(worker => worker.Pool == pool);
        }

        if (status.HasValue)
        {
            query = query.Where(worker => worker.Status == status.Value);
        }

        // Skip and take are applied over this region-then-name order.
        PagedResultModel<WorkerStateModel> result = await query
            .OrderBy(worker => worker.RegionId)
            .ThenBy(worker => worker.WorkerName)
            .ToPagedResultAsync(skip, take, static worker => ModelMapping.ToModel(worker), cancellationToken);

        return Ok(result);
    }

    [HttpGet("{workerId:guid}")]
    public async Task<ActionResult<WorkerStateModel>> GetWorker(Guid workerId, CancellationToken cancellationToken)
    {
        // Region is loaded with the worker, as in the list query.
        WorkerEntity? worker = await _dbContext.Workers
            .Include(w => w.Region)
            .FirstOrDefaultAsync(worker => worker.WorkerId == workerId, cancellationToken);

        return worker is null
            ? NotFound()
            : Ok(ModelMapping.ToModel(worker));
    }

    [HttpDelete("{workerId:guid}")]
    [Authorize(Policy = "RevProxy.PlatformAdmin")]
    public async Task<IActionResult> DecommissionWorker(Guid workerId, CancellationToken cancellationToken)
    {
        WorkerEntity? worker = await _dbContext.Workers
            .FirstOrDefaultAsync(w => w.WorkerId == workerId, cancellationToken);

        if (worker == null)
        {
            return NotFound();
        }

        // The same actor name goes to each revocation and to the audit row, falling back to
        // "anonymous" when no identity name exists.
        string actor = User?.Identity?.Name ?? "anonymous";

        // Fetch worker certificates and revoke each one
        var certificates = await _dbContext.WorkerCertificates
            .Where(cert => cert.WorkerId == workerId)
            .ToListAsync(cancellationToken);

        foreach (var cert in certificates)
        {
            await _revocationCache.RevokeAsync(
                cert.Thumbprint,
                workerId,
                actor,
                "Worker decommissioned",
                cancellationToken);
        }

        // Mark worker as decommissioned
        if (worker.DecommissionedAt is null)
        {
            // A repeat delete keeps the first decommission time, but still revokes the
            // certificates again and writes another audit event.
            worker.DecommissionedAt = DateTimeOffset.UtcNow;
        }

        _dbContext.AuditEvents.Add(new AuditEventEntity
        {
            Actor = actor,
            Operation = "decommission",
            ResourceType = "worker",
            ResourceId = workerId.ToString()
        });

        // The timestamp and audit event are written together here, after all revocation calls have
        // already run.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Both first and repeat decommissions return 204; 404 comes only when no worker has this
        // id.
        return NoContent();
    }
}
