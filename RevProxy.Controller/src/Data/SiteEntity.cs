/*
 * Holds a site's configuration tree. A site owns its routes, clusters and upstream CA
 * certificates, and each cluster owns its destinations. A route links to its cluster by ClusterId
 * only, with no navigation property. New sites start Enabled at config generation 1.
 */
using System;
using System.Collections.Generic;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

// --- Domain entities ----------------------------------------------------------

public sealed class SiteEntity
{
    public Guid SiteId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public required string DisplayName { get; set; }
    /// <summary>
    /// Unlike WorkerEntity, a site's RegionId is nullable, so a site may have no region.
    /// </summary>
    public Guid? RegionId { get; set; }
    public RegionEntity? Region { get; set; }
    public List<string> HostNames { get; set; } = new();
    public string? AcmeDirectoryUrl { get; set; }
    public string? AcmeAccountEmail { get; set; }
    public ResourceStatusModel Status { get; set; } = ResourceStatusModel.Enabled;
    public long ConfigGeneration { get; set; } = 1;
    /// <summary>
    /// Features has no initializer and keeps its type's default value until set.
    /// </summary>
    public SiteFeatures Features { get; set; }
    public List<WafRuleModel> WafRules { get; set; } = new();
    /// <summary>
    /// Null means no timeout value has been stored for the site.
    /// </summary>
    public int? ActivityTimeoutSeconds { get; set; }
    public List<RouteEntity> Routes { get; set; } = new();
    public List<ClusterEntity> Clusters { get; set; } = new();
    public List<UpstreamCaEntity> UpstreamCertificateAuthorities { get; set; } = new();
}

public sealed class UpstreamCaEntity
{
    public Guid UpstreamCaId { get; set; } = Guid.NewGuid();
    public Guid SiteId { get; set; }
    public SiteEntity? Site { get; set; }
    public required string Pem { get; set; }
    public required string Subject { get; set; }
    /// <summary>
    /// The thumbprint is stored as text next to the PEM and validity dates; nothing here derives
    /// one from another.
    /// </summary>
    public required string ThumbprintSha256 { get; set; }
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RouteEntity
{
    public Guid RouteId { get; set; } = Guid.NewGuid();
    public Guid SiteId { get; set; }
    public SiteEntity? Site { get; set; }
    /// <summary>
    /// The default pattern puts a catch-all parameter after the root, so an unchanged route matches
    /// every path.
    /// </summary>
    public string MatchPath { get; set; } = "/{**catch-all}";
    public Guid ClusterId { get; set; }
    /// <summary>
    /// Order defaults to 0, so new routes are equal until one is given a different value.
    /// </summary>
    public int Order { get; set; }
    /// <summary>
    /// Hosts starts empty.
    /// </summary>
    public List<string> Hosts { get; set; } = new();
    public bool IsEnabled { get; set; } = true;
}

public sealed class ClusterEntity
{
    public Guid ClusterId { get; set; } = Guid.NewGuid();
    public Guid SiteId { get; set; }
    public SiteEntity? Site { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// The load-balancing policy is a free string with a default; it is not checked here.
    /// </summary>
    public string LoadBalancingPolicy { get; set; } = "PowerOfTwoChoices";
    public List<DestinationEntity> Destinations { get; set; } = new();
}

public sealed class DestinationEntity
{
    public Guid DestinationId { get; set; } = Guid.NewGuid();
    public Guid ClusterId { get; set; }
    public ClusterEntity? Cluster { get; set; }
    public required string Address { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Destinations start enabled with a weight of 100. For example, two destinations at 100 and 50
    /// have a 2:1 weight ratio.
    /// </summary>
    public int Weight { get; set; } = 100;
}
