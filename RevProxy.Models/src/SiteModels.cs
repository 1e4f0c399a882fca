/*
 * Shapes the management API exchanges for a site and its parts. A SiteModel nests its routes, its
 * clusters (each with its destinations), its WAF rules and its upstream CAs, and a route refers to
 * its cluster through ClusterId rather than holding it. Request bodies reuse shapes through
 * inheritance in both directions: UpdateRouteModel derives from CreateRouteModel with nothing
 * added, while CreateClusterModel derives from UpdateClusterModel and adds Destinations. Property
 * initializers give the values a body gets when it omits a member.
 */
namespace RevProxy.Models;

// --- Site configuration as the management API returns it --------------------

public sealed class SiteModel
{
    public Guid SiteId { get; set; }
    public Guid OrganizationId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public IReadOnlyList<string> HostNames { get; set; } = [];
    public ResourceStatusModel Status { get; set; }
    public long ConfigGeneration { get; set; }
    public IReadOnlyList<RouteModel> Routes { get; set; } = [];
    public IReadOnlyList<ClusterModel> Clusters { get; set; } = [];
    public Guid? RegionId { get; set; }
    public string? RegionCode { get; set; }
    public string? AcmeDirectoryUrl { get; set; }
    public string? AcmeAccountEmail { get; set; }
    public SiteFeatures Features { get; set; }
    public int? ActivityTimeoutSeconds { get; set; }
    public IReadOnlyList<WafRuleModel> WafRules { get; set; } = [];
    public IReadOnlyList<UpstreamCaModel> UpstreamCertificateAuthorities { get; set; } = [];
}

/// <summary>
/// One WAF rule, stored inside the site row as JSON.
/// </summary>
public sealed class WafRuleModel
{
    public WafActionModel Action { get; set; }
}

public sealed class RouteModel
{
    public Guid RouteId { get; set; }
    public Guid SiteId { get; set; }
    public Guid ClusterId { get; set; }
    public string MatchPath { get; set; } = string.Empty;
    public IReadOnlyList<string> Hosts { get; set; } = [];
    public int Order { get; set; }
    public bool IsEnabled { get; set; }
}

public class CreateRouteModel
{
    public Guid ClusterId { get; set; }
    /// <summary>
    /// The default is an ASP.NET Core route template whose catch-all parameter matches every path,
    /// so a route created without MatchPath matches all paths.
    /// </summary>
    public string MatchPath { get; set; } = "/{**catch-all}";
    public List<string> Hosts { get; set; } = [];
    public int Order { get; set; }
    /// <summary>
    /// A create that omits IsEnabled gives an enabled route, and Order stays 0 when omitted.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// An update replaces every field a create sets.
/// </summary>
public sealed class UpdateRouteModel : CreateRouteModel
{
}

public sealed class ClusterModel
{
    public Guid ClusterId { get; set; }
    public Guid SiteId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LoadBalancingPolicy { get; set; } = string.Empty;
    public IReadOnlyList<DestinationModel> Destinations { get; set; } = [];
}

public class UpdateClusterModel
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A body that omits LoadBalancingPolicy is read as PowerOfTwoChoices, not as an empty string;
    /// creates get the same default through inheritance.
    /// </summary>
    public string LoadBalancingPolicy { get; set; } = "PowerOfTwoChoices";
}

public sealed class CreateClusterModel : UpdateClusterModel
{
    /// <summary>
    /// Only creates carry destinations, because the update body has no member for them.
    /// </summary>
    public List<DestinationModel> Destinations { get; set; } = [];
}

/// <summary>
/// Defaults match a new destination row: enabled, weight 100.
/// </summary>
public sealed class DestinationModel
{
    /// <summary>
    /// In a create body DestinationId stays Guid.Empty unless the caller sets it.
    /// </summary>
    public Guid DestinationId { get; set; }
    public string Address { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public int Weight { get; set; } = 100;
}

public sealed class UpstreamCaModel
{
    public Guid UpstreamCaId { get; set; }
    public Guid SiteId { get; set; }
    public string Pem { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string ThumbprintSha256 { get; set; } = string.Empty;
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class CreateUpstreamCaModel
{
    /// <summary>
    /// The request holds only the PEM text; the caller does not supply the Subject, thumbprint or
    /// validity dates that UpstreamCaModel shows.
    /// </summary>
    public string Pem { get; set; } = string.Empty;
}

public sealed class PagedResultModel<T>
{
    /// <summary>
    /// Items is the page itself; for example, Skip 20, Take 10 and Total 35 would describe the
    /// third page of ten, holding items 21 to 30.
    /// </summary>
    public IReadOnlyList<T> Items { get; set; } = [];
    public int Total { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }
}

/// <summary>
/// Change notice sent to proxy workers; a worker refetches when Generation is newer than the one
/// it applied.
/// </summary>
public sealed class NotificationHintModel
{
    public NotificationEventTypeModel EventType { get; set; }
    public Guid? SiteId { get; set; }
    public Guid? CertificateId { get; set; }
    public long Generation { get; set; }
    public int SchemaVersion { get; set; }
}

public sealed class CurrentUserModel
{
    public string Subject { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Email { get; set; }
    public IReadOnlyList<string> Roles { get; set; } = [];
    public UserPermissions Permissions { get; set; }
}
