/*
 * Holds the fields of one proxied request as plain settable properties with no behaviour. The
 * time, organization, status and duration always carry a value. The worker, site, route, cluster
 * and destination links and most request details may be null when unknown.
 */
namespace RevProxy.Controller.Data.Telemetry;

public sealed class AccessLogEntity
{
    public long AccessLogId { get; set; }
    public DateTime OccurredAt { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? WorkerId { get; set; }
    public Guid? SiteId { get; set; }
    public Guid? RouteId { get; set; }
    public Guid? ClusterId { get; set; }
    public Guid? DestinationId { get; set; }
    /// <summary>
    /// Host, Method, Path, Protocol and CorrelationId start as empty strings rather than null, so a
    /// new instance reads as empty text until they are set.
    /// </summary>
    public string Host { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? Query { get; set; }
    public string? ClientIp { get; set; }
    public string? UserAgent { get; set; }
    public string? Referer { get; set; }
    public int Status { get; set; }
    public double DurationMs { get; set; }
    /// <summary>
    /// The byte counts are nullable, so an unknown size stays distinct from zero.
    /// </summary>
    public long? RequestBytes { get; set; }
    public long? ResponseBytes { get; set; }
    public string Protocol { get; set; } = string.Empty;
    public string? Sni { get; set; }
    public string? TlsProtocol { get; set; }
    public string? WafDecision { get; set; }
    public string? WafRuleId { get; set; }
    public string CorrelationId { get; set; } = string.Empty;
    public string? Region { get; set; }
    public string? Pool { get; set; }
}
