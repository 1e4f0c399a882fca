/*
 * Records one worker's health for one minute bucket: applied config and certificate generations, a
 * healthy flag, and an optional last error.
 */
namespace RevProxy.Controller.Data.Telemetry;

public sealed class WorkerHealthMinutelyEntity
{
    public Guid WorkerId { get; set; }
    public DateTime BucketMinute { get; set; }
    public Guid OrganizationId { get; set; }
    public long AppliedConfigGeneration { get; set; }
    public long AppliedCertificateGeneration { get; set; }
    public bool IsHealthy { get; set; }
    public string? LastError { get; set; }
}
