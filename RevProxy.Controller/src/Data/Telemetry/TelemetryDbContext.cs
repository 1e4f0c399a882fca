/*
 * Defines the EF Core context for per-request access log rows and two rollup tables: hourly
 * request counts per site and minutely health per worker. Each table is indexed by organization
 * plus time, and also by time alone. The access log adds a site plus time index, and the rollups
 * use site or worker plus bucket as their composite key. All three entities get the same tenant
 * filter. The filter reads the injected user context when a query runs.
 */
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Security;

namespace RevProxy.Controller.Data.Telemetry;

/// <summary>
/// Telemetry database (access logs + rollups).
/// </summary>
public sealed class TelemetryDbContext : DbContext
{
    // The user context is per request, so the tenant filters below are instance query filters.
    private readonly ICurrentUserContext _currentUser;

    /// <summary>
    /// The user context is kept in a field so that the query filters, which reference the context
    /// instance, see the user this context was built for.
    /// </summary>
    public TelemetryDbContext(DbContextOptions<TelemetryDbContext> options, ICurrentUserContext currentUser)
        : base(options) { _currentUser = currentUser; }

    public DbSet<AccessLogEntity> AccessLog => Set<AccessLogEntity>();
    public DbSet<RequestCountHourlyEntity> RequestCountHourly => Set<RequestCountHourlyEntity>();
    public DbSet<WorkerHealthMinutelyEntity> WorkerHealthMinutely => Set<WorkerHealthMinutelyEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AccessLogEntity>(b =>
        {
            b.HasKey(e => e.AccessLogId);
            // The organization plus time index serves per-tenant time-range queries, and the site
            // plus time index serves per-site ones.
            b.HasIndex(e => new { e.OrganizationId, e.OccurredAt });
            b.HasIndex(e => new { e.SiteId, e.OccurredAt });
            b.HasIndex(e => e.OccurredAt); // retention prune
            // These lengths set column sizes. Host and Sni allow 255 characters, while Path, Query
            // and Referer allow 2048.
            b.Property(e => e.Host).HasMaxLength(255);
            b.Property(e => e.Method).HasMaxLength(16);
            b.Property(e => e.Path).HasMaxLength(2048);
            b.Property(e => e.Query).HasMaxLength(2048);
            b.Property(e => e.Protocol).HasMaxLength(16);
            b.Property(e => e.ClientIp).HasMaxLength(64);
            b.Property(e => e.UserAgent).HasMaxLength(256);
            b.Property(e => e.Referer).HasMaxLength(2048);
            b.Property(e => e.CorrelationId).HasMaxLength(256);
            b.Property(e => e.Sni).HasMaxLength(255);
            b.Property(e => e.TlsProtocol).HasMaxLength(32);
            b.Property(e => e.WafDecision).HasMaxLength(32);
            b.Property(e => e.WafRuleId).HasMaxLength(128);
            b.Property(e => e.Region).HasMaxLength(100);
            b.Property(e => e.Pool).HasMaxLength(100);
            
            // Tenant isolation; cross-org callers see all rows.
            b.HasQueryFilter(row => _currentUser.IsCrossOrg || row.OrganizationId == _currentUser.OrganizationId);
        });

        modelBuilder.Entity<RequestCountHourlyEntity>(b =>
        {
            // The composite key allows one row per site per hour; a second row with the same
            // SiteId and BucketHour is a key conflict.
            b.HasKey(e => new { e.SiteId, e.BucketHour });
            b.HasIndex(e => new { e.OrganizationId, e.BucketHour });
            b.HasIndex(e => e.BucketHour); // retention prune
            
            // Tenant isolation (same as AccessLog above).
            b.HasQueryFilter(row => _currentUser.IsCrossOrg || row.OrganizationId == _currentUser.OrganizationId);
        });

        modelBuilder.Entity<WorkerHealthMinutelyEntity>(b =>
        {
            // The key allows one health row per worker per minute, in the same way as the hourly
            // request-count key.
            b.HasKey(e => new { e.WorkerId, e.BucketMinute });
            b.HasIndex(e => new { e.OrganizationId, e.BucketMinute });
            b.HasIndex(e => e.BucketMinute); // retention prune
            // LastError is capped at 1024 characters, shorter than the access log's URL fields.
            b.Property(e => e.LastError).HasMaxLength(1024);
            
            // Tenant isolation (same as AccessLog above).
            b.HasQueryFilter(row => _currentUser.IsCrossOrg || row.OrganizationId == _currentUser.OrganizationId);
        });
    }
}
