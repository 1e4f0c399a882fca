namespace RevProxy.Controller.Data.Telemetry;

/// <summary>
/// Request counts of one site for one hour, split by status class, with the bytes moved.
/// </summary>
public sealed class RequestCountHourlyEntity
{
    public Guid SiteId { get; set; }
    public DateTime BucketHour { get; set; }
    public Guid OrganizationId { get; set; }
    public long RequestBytes { get; set; }
    public long ResponseBytes { get; set; }
    public long Status2xx { get; set; }
    public long Status3xx { get; set; }
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
    public long StatusOther { get; set; }
    public long Total { get; set; }
}
