using System;
using System.Collections.Frozen;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RevProxy.Controller.Data;
using RevProxy.Controller.Observability;

namespace RevProxy.Controller.Security;

/// <summary>
/// In-process snapshot of revoked worker-certificate thumbprints.
/// Refreshed on a periodic timer.
/// Lookup is on the worker-mTLS hot path, so we use a lock-free
/// <see cref="FrozenSet{T}"/> swap pattern; concurrent readers never
/// observe a partial update.
///
/// Revocation is BOTH DB + in-process immediate: writes go to the
/// database first, then the cache is refreshed in-process so the
/// calling request's next mTLS handshake rejects the cert without
/// waiting for the periodic refresh.
/// </summary>
public sealed class WorkerCertificateRevocationCache : BackgroundService, IWorkerCertificateRevocationCache
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<CertificateAuthorityOptions> _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<WorkerCertificateRevocationCache> _logger;
    /// <summary>
    /// Volatile so readers on other threads see the latest whole snapshot; refresh replaces the
    /// reference rather than mutating the set.
    /// </summary>
    private volatile FrozenSet<string> _thumbprints = FrozenSet<string>.Empty;

    public WorkerCertificateRevocationCache(
        IServiceScopeFactory scopeFactory,
        IOptions<CertificateAuthorityOptions> options,
        TimeProvider timeProvider,
        ILogger<WorkerCertificateRevocationCache> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public FrozenSet<string> RevokedThumbprints => _thumbprints;

    /// <inheritdoc />
    public bool IsRevoked(string thumbprint)
    {
        // Null or empty input is never reported revoked. Matching ignores case because of the
        // comparer used at refresh.
        return !string.IsNullOrEmpty(thumbprint)
            && _thumbprints.Contains(thumbprint);
    }

    /// <summary>
    /// Reload the revocation snapshot from the revoked worker
    /// certificates table. Called by the background timer + after
    /// every revoke so dashboard-driven changes are reflected
    /// immediately on the running controller.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Scoped DbContext per call, since this service is a long-lived singleton and cannot hold
        // one.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<RevProxyDbContext>();

        var rows = await dbContext.RevokedWorkerCertificates
            .AsNoTracking()
            .Select(rev => rev.Thumbprint)
            .ToListAsync(cancellationToken);

        // The whole set is rebuilt and swapped in one assignment; if the query throws, the
        // previous snapshot stays.
        _thumbprints = rows.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Revoke a worker certificate by thumbprint.
    ///
    /// Ordering is DB FIRST, refresh SECOND. If the DB write fails,
    /// the cache is left untouched and the next periodic refresh
    /// attempt will reflect the actual DB state.
    /// </summary>
    public async Task RevokeAsync(string thumbprint, Guid? workerId, string actor, string reason, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            throw new ArgumentException("Thumbprint is required.", nameof(thumbprint));
        }

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<RevProxyDbContext>();

        // This lookup uses the database's own comparison, which may differ in case handling from
        // the in-memory set.
        var existing = await dbContext.RevokedWorkerCertificates
            .FirstOrDefaultAsync(rev => rev.Thumbprint == thumbprint, cancellationToken);

        // A thumbprint already stored is not added again and not counted, but the cache is still
        // refreshed.
        if (existing is null)
        {
            dbContext.RevokedWorkerCertificates.Add(new RevokedWorkerCertificateEntity
            {
                Thumbprint = thumbprint,
                WorkerId = workerId,
                RevokedAt = _timeProvider.GetUtcNow(),
                RevokedBy = actor,
                Reason = reason,
            });
            await dbContext.SaveChangesAsync(cancellationToken);
            // Counted only after the save succeeds, so a failed write never increments the metric.
            ControllerTelemetry.WorkerCertificateRevokedCounter.Add(1);
        }

        // Runs after the save, so the new row is visible in the reloaded snapshot.
        await RefreshAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Hydrate the cache once on startup.
        try
        {
            await RefreshAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            // Swallowed so a failed first load does not stop the host; lookups report nothing
            // revoked until a refresh succeeds.
            _logger.LogError(ex, "Initial revocation cache hydration failed; cache stays empty.");
        }

        var period = _options.Value.RevocationCacheRefresh;
        // A zero or negative period disables periodic refresh; only revocations then reload the
        // snapshot.
        if (period <= TimeSpan.Zero)
        {
            return;
        }

        // Uses the injected TimeProvider so tests can advance time without waiting.
        using var timer = new PeriodicTimer(period, _timeProvider);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await RefreshAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    // Per-tick failures are logged and the loop continues, keeping the last good
                    // snapshot.
                    _logger.LogWarning(ex, "Revocation cache refresh failed; previous snapshot retained.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
