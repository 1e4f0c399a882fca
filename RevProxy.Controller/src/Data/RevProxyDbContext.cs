/*
 * Defines the EF Core model for the controller's database: keys, length limits, unique indexes,
 * relationships with their delete rules, a seeded platform organization, and per-tenant query
 * filters. The context takes an optional current-user context and keeps it in a field.
 * OnModelCreating builds the model once, but the filter lambdas close over that field, so each
 * context instance filters by the user it was constructed with. Tenant tables share one pattern: a
 * restricted foreign key to the organization, an index on OrganizationId, a default of
 * PlatformOrganizationId, and a filter that passes every row for cross-org callers. System
 * settings add a global scope of Guid.Empty that every caller sees.
 */
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Security;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

/// <summary>
/// EF Core context for the RevProxy controller database. Models the sites, routes, clusters
/// and destinations, the certificates with their versions and bindings, the workers with
/// their join tokens and client certificates, and the organizations that own them.
/// </summary>
/// <remarks>
/// Tenant-owned tables carry an <c>OrganizationId</c> and are restricted by query filters to
/// the current user's organization unless <see cref="ICurrentUserContext.IsCrossOrg"/> is set.
/// </remarks>
public sealed class RevProxyDbContext : DbContext
{
    /// <summary>
    /// Id of the organization seeded below as "Platform". Tenant tables use it as the database
    /// default for OrganizationId, so rows inserted without an organization belong to it.
    /// </summary>
    public static readonly Guid PlatformOrganizationId = new("00000000-0000-0000-0000-000000000001");

    // Drives the tenant query filters below.
    private readonly ICurrentUserContext? _currentUser;

    /// <summary>
    /// currentUser may be null, but every tenant query filter dereferences _currentUser with
    /// the null-forgiving operator, so queries on filtered tables expect a non-null current user.
    /// </summary>
    public RevProxyDbContext(DbContextOptions<RevProxyDbContext> options, ICurrentUserContext? currentUser)
        : base(options)
    {
        // Only stored here. The filters read it when a query runs rather than when the model is
        // built.
        _currentUser = currentUser;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access. Queries through Sites, Certificates,
    /// CertificateVersions, Workers, NotificationOutbox, JoinTokens, WorkerCertificates,
    /// AcmeAccounts and SystemSettings pass through tenant filters. The model sets no filter on the
    /// other twelve sets, so routes, clusters, destinations, bindings, audit events, revocations,
    /// upstream CAs, regions, IP addresses, organizations, users and service accounts queried
    /// directly return rows regardless of organization.
    /// </summary>
    public DbSet<SiteEntity> Sites => Set<SiteEntity>();
    public DbSet<RouteEntity> Routes => Set<RouteEntity>();
    public DbSet<ClusterEntity> Clusters => Set<ClusterEntity>();
    public DbSet<DestinationEntity> Destinations => Set<DestinationEntity>();
    public DbSet<CertificateEntity> Certificates => Set<CertificateEntity>();
    public DbSet<CertificateVersionEntity> CertificateVersions => Set<CertificateVersionEntity>();
    public DbSet<SiteCertificateBindingEntity> SiteCertificateBindings => Set<SiteCertificateBindingEntity>();
    public DbSet<WorkerEntity> Workers => Set<WorkerEntity>();
    public DbSet<AuditEventEntity> AuditEvents => Set<AuditEventEntity>();
    public DbSet<NotificationOutboxEntity> NotificationOutbox => Set<NotificationOutboxEntity>();
    public DbSet<JoinTokenEntity> JoinTokens => Set<JoinTokenEntity>();
    public DbSet<WorkerCertificateEntity> WorkerCertificates => Set<WorkerCertificateEntity>();
    public DbSet<RevokedWorkerCertificateEntity> RevokedWorkerCertificates => Set<RevokedWorkerCertificateEntity>();
    public DbSet<AcmeAccountEntity> AcmeAccounts => Set<AcmeAccountEntity>();
    public DbSet<UpstreamCaEntity> UpstreamCertificateAuthorities => Set<UpstreamCaEntity>();
    public DbSet<SystemSettingEntity> SystemSettings => Set<SystemSettingEntity>();
    public DbSet<RegionEntity> Regions => Set<RegionEntity>();
    public DbSet<RegionPublicIpAddressEntity> RegionPublicIpAddresses => Set<RegionPublicIpAddressEntity>();
    public DbSet<OrganizationEntity> Organizations => Set<OrganizationEntity>();
    public DbSet<UserEntity> Users => Set<UserEntity>();
    public DbSet<ServiceAccountEntity> ServiceAccounts => Set<ServiceAccountEntity>();

    /// <summary>
    /// Tenancy query filters read the current user context when a query runs: a cross-org
    /// caller sees every row, anyone else only rows of their own organization.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OrganizationEntity>(entity =>
        {
            entity.HasKey(org => org.OrganizationId);
            // Organization names are unique and at most 80 characters, so creating a second
            // organization with an existing name fails at the database.
            entity.HasIndex(org => org.Name).IsUnique();
            entity.Property(org => org.Name).HasMaxLength(80);
            // Seeding with an anonymous object lets HasData set the key and values directly.
            // HasData needs constant values, so CreatedAt is a fixed timestamp; the current time
            // would change the seed on every migration.
            entity.HasData(new
            {
                OrganizationId = PlatformOrganizationId,
                Name = "Platform",
                Status = OrganizationStatus.Active,
                CreatedAt = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)
            });
        });

        modelBuilder.Entity<UserEntity>(entity =>
        {
            entity.HasKey(user => user.UserId);
            // Both indexes are non-unique. Several users may share an ExternalSub or an Email, and
            // lookups by either column can use the index.
            entity.HasIndex(user => user.ExternalSub);
            entity.HasIndex(user => user.Email);
            entity.Property(user => user.Email).HasMaxLength(320);
            // Restrict means an organization that still has users cannot be deleted; the users
            // must be moved or removed first.
            entity.HasOne(user => user.Organization)
                  .WithMany(org => org.Users)
                  .HasForeignKey(user => user.OrganizationId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ServiceAccountEntity>(entity =>
        {
            entity.HasKey(sa => sa.ServiceAccountId);
            // ClientId is unique across all organizations, not per organization, so no two service
            // accounts anywhere can share one.
            entity.HasIndex(sa => sa.ClientId).IsUnique();
            entity.Property(sa => sa.ClientId).HasMaxLength(128);
            entity.Property(sa => sa.Description).HasMaxLength(500);
            entity.HasOne(sa => sa.Organization)
                  .WithMany(org => org.ServiceAccounts)
                  .HasForeignKey(sa => sa.OrganizationId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RegionEntity>(entity =>
        {
            entity.HasKey(region => region.RegionId);
            entity.HasIndex(region => region.Code).IsUnique();
            entity.Property(region => region.Code).HasMaxLength(32);
            entity.Property(region => region.DisplayName).HasMaxLength(200);
            entity.Property(region => region.Notes).HasMaxLength(500);

            // Deleting a region deletes its public IP rows with it. Sites, workers and join tokens
            // that reference the region instead block its deletion.
            entity.HasMany(region => region.PublicIpAddresses)
                  .WithOne(ip => ip.Region)
                  .HasForeignKey(ip => ip.RegionId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RegionPublicIpAddressEntity>(entity =>
        {
            entity.HasKey(ip => ip.RegionPublicIpAddressId);
            // The unique pair lets the same address appear under different regions, but only once
            // within one region.
            entity.HasIndex(ip => new { ip.RegionId, ip.IpAddress }).IsUnique();
            entity.Property(ip => ip.IpAddress).HasMaxLength(64);
            entity.Property(ip => ip.Notes).HasMaxLength(500);
        });

        modelBuilder.Entity<SiteEntity>(entity =>
        {
            entity.HasKey(site => site.SiteId);
            entity.Property(site => site.DisplayName).HasMaxLength(200);
            entity.HasIndex(site => site.RegionId);

            // A region that still has sites cannot be deleted.
            entity.HasOne(site => site.Region)
                  .WithMany()
                  .HasForeignKey(site => site.RegionId)
                  .OnDelete(DeleteBehavior.Restrict);

            // No delete behavior is set for routes and clusters, so EF Core's convention applies.
            // That convention depends on whether SiteId is nullable on the route and cluster
            // entities.
            entity.HasMany(site => site.Routes)
                  .WithOne(route => route.Site)
                  .HasForeignKey(route => route.SiteId);

            entity.HasMany(site => site.Clusters)
                  .WithOne(cluster => cluster.Site)
                  .HasForeignKey(cluster => cluster.SiteId);

            // The WAF rules are owned values stored as JSON in a column of the site's own table.
            // They therefore have no table or key of their own and are loaded and saved with the
            // site.
            entity.OwnsMany(site => site.WafRules, rules => rules.ToJson());

            // Deleting a site deletes its upstream CA rows.
            entity.HasMany(site => site.UpstreamCertificateAuthorities)
                  .WithOne(ca => ca.Site)
                  .HasForeignKey(ca => ca.SiteId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UpstreamCaEntity>(entity =>
        {
            entity.HasKey(ca => ca.UpstreamCaId);
            // Pem must be set. A SHA-256 hash written in hex is exactly 64 characters, which
            // matches the thumbprint limit.
            entity.Property(ca => ca.Pem).IsRequired();
            entity.Property(ca => ca.Subject).HasMaxLength(512);
            entity.Property(ca => ca.ThumbprintSha256).HasMaxLength(64);
            // A site can hold a given CA only once, but the same thumbprint may be stored again
            // under another site.
            entity.HasIndex(ca => new { ca.SiteId, ca.ThumbprintSha256 }).IsUnique();
        });

        modelBuilder.Entity<RouteEntity>(entity =>
        {
            entity.HasKey(route => route.RouteId);
            entity.Property(route => route.MatchPath).HasMaxLength(512);
        });

        modelBuilder.Entity<ClusterEntity>(entity =>
        {
            entity.HasKey(cluster => cluster.ClusterId);
            entity.Property(cluster => cluster.Name).HasMaxLength(200);
            entity.Property(cluster => cluster.LoadBalancingPolicy).HasMaxLength(100);

            entity.HasMany(cluster => cluster.Destinations)
                  .WithOne(destination => destination.Cluster)
                  .HasForeignKey(destination => destination.ClusterId);
        });

        modelBuilder.Entity<DestinationEntity>(entity =>
        {
            entity.HasKey(destination => destination.DestinationId);
            entity.Property(destination => destination.Address).HasMaxLength(2048);
        });

        modelBuilder.Entity<CertificateEntity>(entity =>
        {
            entity.HasKey(certificate => certificate.CertificateId);
            entity.Property(certificate => certificate.CommonName).HasMaxLength(255);
            entity.Property(certificate => certificate.SecretReference).HasMaxLength(512);

            // Versions link to their certificate by CertificateId and use EF Core's conventional
            // delete behavior.
            entity.HasMany(certificate => certificate.Versions)
                  .WithOne(version => version.Certificate)
                  .HasForeignKey(version => version.CertificateId);
        });

        modelBuilder.Entity<CertificateVersionEntity>(entity =>
        {
            entity.HasKey(version => version.CertificateVersionId);
            entity.Property(version => version.SecretReference).HasMaxLength(512);
        });

        modelBuilder.Entity<SiteCertificateBindingEntity>(entity =>
        {
            entity.HasKey(binding => binding.SiteCertificateBindingId);
            entity.Property(binding => binding.HostName).HasMaxLength(255);
            // A host name can be bound once per site, while two sites may bind the same host name.
            entity.HasIndex(binding => new { binding.SiteId, binding.HostName }).IsUnique();
        });

        modelBuilder.Entity<WorkerEntity>(entity =>
        {
            entity.HasKey(worker => worker.WorkerId);
            entity.Property(worker => worker.WorkerName).HasMaxLength(200);
            entity.Property(worker => worker.Pool).HasMaxLength(100);
            entity.Property(worker => worker.LastError).HasMaxLength(2000);
            entity.HasIndex(worker => worker.RegionId);

            // A region that still has workers cannot be deleted.
            entity.HasOne(worker => worker.Region)
                  .WithMany()
                  .HasForeignKey(worker => worker.RegionId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AuditEventEntity>(entity =>
        {
            entity.HasKey(audit => audit.AuditEventId);
            entity.Property(audit => audit.Actor).HasMaxLength(255);
            entity.Property(audit => audit.Operation).HasMaxLength(100);
            entity.Property(audit => audit.ResourceType).HasMaxLength(100);
            entity.Property(audit => audit.ResourceId).HasMaxLength(100);
        });

        modelBuilder.Entity<NotificationOutboxEntity>(entity =>
        {
            entity.HasKey(notification => notification.NotificationOutboxId);
            // Indexes on the two timestamps serve queries that select outbox rows by whether or
            // when they were published or failed permanently.
            entity.HasIndex(notification => notification.PublishedAt);
            entity.HasIndex(notification => notification.FailedPermanentlyAt);
            entity.Property(notification => notification.LastError).HasMaxLength(2000);
        });

        modelBuilder.Entity<JoinTokenEntity>(entity =>
        {
            entity.HasKey(token => token.JoinTokenId);
            // TokenHash is unique, so a lookup by hash finds at most one token, and inserting a
            // second token with the same hash fails.
            entity.HasIndex(token => token.TokenHash).IsUnique();
            // Indexing ExpiresAt supports range queries on expiry.
            entity.HasIndex(token => token.ExpiresAt);
            entity.Property(token => token.TokenHash).HasMaxLength(64);
            entity.Property(token => token.Pool).HasMaxLength(100);
            entity.Property(token => token.WorkerName).HasMaxLength(200);
            entity.Property(token => token.IssuedBy).HasMaxLength(255);
            entity.HasIndex(token => token.RegionId);

            // A region that still has join tokens cannot be deleted.
            entity.HasOne(token => token.Region)
                  .WithMany()
                  .HasForeignKey(token => token.RegionId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<WorkerCertificateEntity>(entity =>
        {
            entity.HasKey(cert => cert.WorkerCertificateId);
            // Each thumbprint maps to one worker certificate row. The composite index serves
            // queries for one worker's certificates ordered or bounded by NotAfter.
            entity.HasIndex(cert => cert.Thumbprint).IsUnique();
            entity.HasIndex(cert => new { cert.WorkerId, cert.NotAfter });
            entity.Property(cert => cert.Thumbprint).HasMaxLength(64);
            entity.Property(cert => cert.SerialNumber).HasMaxLength(64);
        });

        modelBuilder.Entity<RevokedWorkerCertificateEntity>(entity =>
        {
            entity.HasKey(rev => rev.RevokedWorkerCertificateId);
            // A thumbprint can be revoked only once; the unique index rejects a second revocation
            // row for the same thumbprint. No tenant filter is set for this table.
            entity.HasIndex(rev => rev.Thumbprint).IsUnique();
            entity.Property(rev => rev.Thumbprint).HasMaxLength(64);
            entity.Property(rev => rev.RevokedBy).HasMaxLength(255);
            entity.Property(rev => rev.Reason).HasMaxLength(500);
        });

        modelBuilder.Entity<AcmeAccountEntity>(entity =>
        {
            entity.HasKey(account => account.AcmeAccountId);
            entity.Property(account => account.DirectoryUrl).HasMaxLength(512);
            entity.Property(account => account.ContactEmail).HasMaxLength(255);
            entity.Property(account => account.AccountUrl).HasMaxLength(512);
            // The pair is unique over the whole table, because OrganizationId is not part of this
            // index.
            entity.HasIndex(account => new { account.DirectoryUrl, account.ContactEmail }).IsUnique();
        });

        // Tenancy columns: each tenant-owned table references its organization (an organization
        // that still owns rows cannot be deleted), rows without an explicit value fall back to
        // PlatformOrganizationId, and the query filters restrict rows to the current user's
        // organization unless the caller is cross-org.
        modelBuilder.Entity<SiteEntity>()
            .HasOne(s => s.Organization).WithMany().HasForeignKey(s => s.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        // The OrganizationId index backs the tenant filter's equality test.
        modelBuilder.Entity<SiteEntity>().HasIndex(s => s.OrganizationId);
        // With a database default, EF Core omits the column on insert when the property holds the
        // CLR default. For example, a site saved with OrganizationId = Guid.Empty is stored with
        // PlatformOrganizationId, not Guid.Empty.
        modelBuilder.Entity<SiteEntity>().Property(s => s.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        // EF Core reads the _currentUser field of the running context instance each time a query
        // executes, so one cached model serves every request's user. A query with IsCrossOrg false
        // returns only rows whose OrganizationId equals _currentUser.OrganizationId.
        modelBuilder.Entity<SiteEntity>().HasQueryFilter(s => _currentUser!.IsCrossOrg || s.OrganizationId == _currentUser.OrganizationId);

        // Workers, certificates, certificate versions, worker certificates, join tokens, outbox
        // rows and ACME accounts repeat the site configuration, each with its own lambda. Changing
        // the tenancy rule therefore means changing every one of them.
        modelBuilder.Entity<WorkerEntity>()
            .HasOne(w => w.Organization).WithMany().HasForeignKey(w => w.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<WorkerEntity>().HasIndex(w => w.OrganizationId);
        modelBuilder.Entity<WorkerEntity>().Property(w => w.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        // Example: a user with OrganizationId A and IsCrossOrg false sees only worker rows of A.
        // With IsCrossOrg true, the same query returns workers of A, of B and of the platform
        // organization.
        modelBuilder.Entity<WorkerEntity>().HasQueryFilter(w => _currentUser!.IsCrossOrg || w.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<CertificateEntity>()
            .HasOne(c => c.Organization).WithMany().HasForeignKey(c => c.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<CertificateEntity>().HasIndex(c => c.OrganizationId);
        modelBuilder.Entity<CertificateEntity>().Property(c => c.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        modelBuilder.Entity<CertificateEntity>().HasQueryFilter(c => _currentUser!.IsCrossOrg || c.OrganizationId == _currentUser.OrganizationId);

        // CertificateVersion carries its own org reference and its own filter.
        modelBuilder.Entity<CertificateVersionEntity>()
            .HasOne(cv => cv.Organization).WithMany().HasForeignKey(cv => cv.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        // Filtering is not inherited through the Certificate navigation; a version row is shown or
        // hidden by its own OrganizationId. Including Versions from a certificate applies this
        // filter too.
        modelBuilder.Entity<CertificateVersionEntity>().HasIndex(cv => cv.OrganizationId);
        modelBuilder.Entity<CertificateVersionEntity>().Property(cv => cv.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        modelBuilder.Entity<CertificateVersionEntity>().HasQueryFilter(cv => _currentUser!.IsCrossOrg || cv.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<WorkerCertificateEntity>()
            .HasOne(wc => wc.Organization).WithMany().HasForeignKey(wc => wc.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<WorkerCertificateEntity>().HasIndex(wc => wc.OrganizationId);
        modelBuilder.Entity<WorkerCertificateEntity>().Property(wc => wc.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        modelBuilder.Entity<WorkerCertificateEntity>().HasQueryFilter(wc => _currentUser!.IsCrossOrg || wc.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<JoinTokenEntity>()
            .HasOne(t => t.Organization).WithMany().HasForeignKey(t => t.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<JoinTokenEntity>().HasIndex(t => t.OrganizationId);
        modelBuilder.Entity<JoinTokenEntity>().Property(t => t.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        // Join tokens of other organizations are invisible to a non-cross-org caller. A lookup by
        // TokenHash for such a token returns nothing unless the query ignores filters.
        modelBuilder.Entity<JoinTokenEntity>().HasQueryFilter(t => _currentUser!.IsCrossOrg || t.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<NotificationOutboxEntity>()
            .HasOne(n => n.Organization).WithMany().HasForeignKey(n => n.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<NotificationOutboxEntity>().HasIndex(n => n.OrganizationId);
        modelBuilder.Entity<NotificationOutboxEntity>().Property(n => n.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        // Outbox rows are filtered as well, so reading the outbox through a context whose user is
        // not cross-org yields only that organization's notifications.
        modelBuilder.Entity<NotificationOutboxEntity>().HasQueryFilter(n => _currentUser!.IsCrossOrg || n.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<AcmeAccountEntity>()
            .HasOne(a => a.Organization).WithMany().HasForeignKey(a => a.OrganizationId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<AcmeAccountEntity>().HasIndex(a => a.OrganizationId);
        modelBuilder.Entity<AcmeAccountEntity>().Property(a => a.OrganizationId).HasDefaultValue(PlatformOrganizationId);
        modelBuilder.Entity<AcmeAccountEntity>().HasQueryFilter(a => _currentUser!.IsCrossOrg || a.OrganizationId == _currentUser.OrganizationId);

        modelBuilder.Entity<SystemSettingEntity>(entity =>
        {
            // The composite key lets one Category and Key pair exist once in the global scope and
            // once per organization.
            entity.HasKey(s => new { s.OrganizationId, s.Category, s.Key });
            entity.Property(s => s.Category).HasMaxLength(200);
            entity.Property(s => s.Key).HasMaxLength(200);
            entity.Property(s => s.UpdatedBy).HasMaxLength(255);
            // Guid.Empty = the global scope, visible to everyone; org rows otherwise.
            entity.Property(s => s.OrganizationId).ValueGeneratedNever().HasDefaultValue(Guid.Empty);
            // Example: take a user of organization A without cross-org rights. A row keyed
            // (Guid.Empty, c, k) and a row keyed (A, c, k) are both returned, while a row for
            // organization B is not.
            entity.HasQueryFilter(s =>
                _currentUser!.IsCrossOrg || s.OrganizationId == Guid.Empty || s.OrganizationId == _currentUser.OrganizationId);
        });
    }
}
