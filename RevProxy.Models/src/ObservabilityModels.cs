/*
 * Plain data shapes with no behaviour: each class only holds settable properties for a serializer
 * to fill or read, and every list and string starts as an empty value, so an instance whose
 * members were never set carries empty collections rather than null. Per-site data is keyed by
 * SiteId with a DisplayName beside it. Counters are long and split by status class. Time-bucketed
 * points carry a DateTime Bucket, while single requests carry a DateTimeOffset.
 */
namespace RevProxy.Models;

// --- Responses of the observability API ---------------------------------------

public sealed class SiteTrafficSummaryResponseModel
{
    public int WindowHours { get; set; }
    public IReadOnlyList<SiteTrafficSummaryModel> PerSite { get; set; } = [];
}

public sealed class SiteTrafficSummaryModel
{
    public Guid SiteId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public long Total { get; set; }
    public long Status2xx { get; set; }
    public long Status3xx { get; set; }
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
    /// <summary>
    /// Status counts come as four named classes plus their own StatusOther field; nothing in these
    /// types computes or checks any relation between Total and the class counts.
    /// </summary>
    public long StatusOther { get; set; }
}

public sealed class ErrorsTimeseriesResponseModel
{
    public int WindowHours { get; set; }
    /// <summary>"hour" or "day".</summary>
    public string Resolution { get; set; } = string.Empty;
    public IReadOnlyList<ErrorsTimeseriesPointModel> Points { get; set; } = [];
}

public sealed class ErrorsTimeseriesPointModel
{
    /// <summary>
    /// Bucket is a DateTime, which holds no UTC offset, unlike RecentErrorModel.OccurredAt, so the
    /// value alone does not say which zone the bucket boundary is in.
    /// </summary>
    public DateTime Bucket { get; set; }
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
}

public sealed class ErrorsTopSitesResponseModel
{
    public int WindowHours { get; set; }
    public IReadOnlyList<ErrorsTopSitesEntry> Entries { get; set; } = [];
}

public sealed class ErrorsTopSitesEntry
{
    public Guid SiteId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
    /// <summary>
    /// TotalTraffic sits beside the error counts so a share can be derived: 5 Status5xx out of 200
    /// TotalTraffic is 2.5 percent.
    /// </summary>
    public long TotalTraffic { get; set; }
}

public sealed class RecentErrorsResponseModel
{
    public IReadOnlyList<RecentErrorModel> Errors { get; set; } = [];
}

public sealed class RecentErrorModel
{
    public DateTimeOffset OccurredAt { get; set; }
    public Guid? SiteId { get; set; }
    public string? SiteDisplayName { get; set; }
    public string Host { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public int Status { get; set; }
    public double DurationMs { get; set; }
    public string? ClientIp { get; set; }
}

public sealed class SiteTrafficSeriesResponseModel
{
    public Guid SiteId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int WindowHours { get; set; }
    /// <summary>
    /// Resolution is a free string here, as in ErrorsTimeseriesResponseModel; nothing in the type
    /// limits its values.
    /// </summary>
    public string Resolution { get; set; } = string.Empty;
    public IReadOnlyList<SiteTrafficSeriesPointModel> Points { get; set; } = [];
}

public sealed class SiteTrafficSeriesPointModel
{
    public DateTime Bucket { get; set; }
    public long Total { get; set; }
    public long Status2xx { get; set; }
    public long Status3xx { get; set; }
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
    public long StatusOther { get; set; }
    public long RequestBytes { get; set; }
    public long ResponseBytes { get; set; }
}

public sealed class FleetTrafficSummaryResponseModel
{
    public int WindowHours { get; set; }
    public long TotalRequests { get; set; }
    public long TotalRequestBytes { get; set; }
    public long TotalResponseBytes { get; set; }
    public long Status2xx { get; set; }
    public long Status3xx { get; set; }
    public long Status4xx { get; set; }
    public long Status5xx { get; set; }
    public long StatusOther { get; set; }
    /// <summary>
    /// The sample count lets averages from separate windows be combined by weight, for example 10
    /// ms over 100 samples and 30 ms over 300 samples give 25 ms.
    /// </summary>
    public long LatencySampleCount { get; set; }
    public double AverageLatencyMs { get; set; }
}

public sealed class SiteLatencyResponseModel
{
    public Guid SiteId { get; set; }
    public int WindowHours { get; set; }
    public long SampleCount { get; set; }
    public double AverageMs { get; set; }
}

public sealed class WorkerHealthResponseModel
{
    public int ObservedWindowMinutes { get; set; }
    public IReadOnlyList<WorkerHealthSnapshotModel> Workers { get; set; } = [];
}

public sealed class WorkerHealthSnapshotModel
{
    public Guid WorkerId { get; set; }
    public string WorkerName { get; set; } = string.Empty;
    public DateTime BucketMinute { get; set; }
    public bool IsHealthy { get; set; }
    public long AppliedConfigGeneration { get; set; }
    public long AppliedCertificateGeneration { get; set; }
    public string? LastError { get; set; }
}
