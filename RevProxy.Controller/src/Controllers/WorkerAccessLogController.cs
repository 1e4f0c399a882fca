/*
 * Takes access-log batches posted by workers that authenticate with a client certificate, and
 * stores them as telemetry rows. One query to the production database maps every site in the batch
 * to its organization. Entries whose site can't be mapped are dropped. The rest are saved to the
 * telemetry database and then handed to the broadcaster, so only rows that were saved get
 * broadcast.
 */
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Controller.Services.Observability;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Receives batched access-log entries from workers.
/// </summary>
[ApiController]
[Route("worker/access-log")]
[Authorize(AuthenticationSchemes = CertificateAuthenticationDefaults.AuthenticationScheme,
    Policy = "RevProxy.Worker")]
public sealed class WorkerAccessLogController : ControllerBase
{
    private readonly RevProxyDbContext _prodDbContext;
    private readonly TelemetryDbContext _telemetryDbContext;
    private readonly AccessLogBroadcaster _broadcaster;
    private readonly ILogger<WorkerAccessLogController> _logger;

    public WorkerAccessLogController(
        RevProxyDbContext prodDbContext,
        TelemetryDbContext telemetryDbContext,
        AccessLogBroadcaster broadcaster,
        ILogger<WorkerAccessLogController> logger)
    {
        _prodDbContext = prodDbContext;
        _telemetryDbContext = telemetryDbContext;
        _broadcaster = broadcaster;
        _logger = logger;
    }

    [HttpPost("batch")]
    public async Task<IActionResult> Ingest([FromBody] AccessLogBatchModel batch, CancellationToken cancellationToken)
    {
        // An empty batch returns 202 without touching either database, while a non-empty batch
        // returns 200.
        if (batch.Entries.Count == 0)
            return Accepted();

        // One query to resolve every site+org referenced by this batch, rather
        // than one scoped lookup per access-log entry.
        var siteIds = batch.Entries
            .Select(e => e.Proxy.SiteId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // The query runs even when no entry carries a site id. In that case the dictionary is
        // empty and every entry is skipped below.
        var organizationIdBySite = await _prodDbContext.Sites
            .AsNoTracking()
            .Where(s => siteIds.Contains(s.SiteId))
            .Select(s => new { s.SiteId, s.OrganizationId })
            .ToDictionaryAsync(row => row.SiteId, row => row.OrganizationId, cancellationToken);

        var entries = new List<AccessLogEntity>(batch.Entries.Count);
        foreach (var entry in batch.Entries)
        {
            // An entry is skipped if it has no site id, or if its site id is not in the
            // dictionary.
            if (entry.Proxy.SiteId is not { } siteId || !organizationIdBySite.TryGetValue(siteId, out var organizationId))
                continue; // Entry didn't map back to a site this controller knows about.

            // TargetUrl.Query keeps its leading '?', so "?a=1" is stored as "a=1". A bare "?" or
            // an empty query is stored as null.
            entries.Add(new AccessLogEntity
            {
                OccurredAt = entry.Request.Timestamp.UtcDateTime,
                OrganizationId = organizationId,
                SiteId = siteId,
                Host = entry.Request.TargetUrl.Host,
                Method = entry.Request.Method,
                Path = entry.Request.TargetUrl.AbsolutePath,
                Query = entry.Request.TargetUrl.Query is { Length: > 1 } query ? query[1..] : null,
                RequestBytes = entry.Request.ContentLength,
                Protocol = entry.Request.Protocol,
                ClientIp = entry.Request.RemoteBrowserIp,
                UserAgent = entry.Request.UserAgent,
                Status = entry.Response.StatusCode,
                ResponseBytes = entry.Response.SizeBytes,
                DurationMs = entry.Response.Duration.TotalMilliseconds,
                Region = entry.Proxy.Location,
            });
        }

        await _telemetryDbContext.AccessLog.AddRangeAsync(entries, cancellationToken);
        // When every entry is skipped, the list is empty and affected is 0.
        var affected = await _telemetryDbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Worker batch ingested {Count} access-log entries.", affected);

        // If broadcasting throws, the rows have already been saved.
        await _broadcaster.BroadcastAsync(entries, cancellationToken);

        // With 10 entries received and 3 of them skipped, the response reports Received 10 and
        // Stored 7.
        return Ok(new { Received = batch.Entries.Count, Stored = affected });
    }
}
