using System.Globalization;

namespace RevProxy.Models;

/// <summary>
/// Live-tail filter: StatusClasses holds status-class digits (4 for 4xx, 5 for 5xx); PathSubstring
/// matches the request path ignoring case. Null or empty members do not narrow.
/// </summary>
public sealed class AccessLogFilter
{
    public List<int>? StatusClasses { get; set; }
    public string? PathSubstring { get; set; }
}

/// <summary>
/// One stored access-log row as sent to the live tail and written to access.log.
/// </summary>
public sealed record AccessLogLineModel(
    long AccessLogId,
    DateTimeOffset OccurredAt,
    Guid? SiteId,
    string? ClientIp,
    string Method,
    string Path,
    string? Query,
    string Protocol,
    int Status,
    long? ResponseBytes,
    double DurationMs,
    string? UserAgent,
    string? Referer,
    Guid? RouteId,
    Guid? ClusterId,
    Guid? DestinationId,
    string CorrelationId,
    string? Sni,
    string? TlsProtocol,
    string? WafDecision,
    string? WafRuleId);

public static class AccessLogFormatter
{
    /// <summary>
    /// NCSA combined log format followed by the duration in milliseconds and the correlation id:
    /// <c>ip - - [10/Oct/2026:13:55:36 +0000] "GET /a?b HTTP/1.1" 200 2326 "referer" "agent" 12.5 id</c>.
    /// A missing value is written as "-".
    /// </summary>
    public static string Format(AccessLogLineModel line)
    {
        var culture = CultureInfo.InvariantCulture;
        var target = string.IsNullOrEmpty(line.Query) ? line.Path : line.Path + "?" + line.Query.TrimStart('?');
        return string.Create(culture,
            $"{Dash(line.ClientIp)} - - [{line.OccurredAt.ToUniversalTime().ToString("dd/MMM/yyyy:HH:mm:ss", culture)} +0000] " +
            $"\"{Dash(line.Method)} {Dash(target)} {Dash(line.Protocol)}\" {line.Status} {(line.ResponseBytes?.ToString(culture) ?? "-")} " +
            $"\"{Dash(line.Referer)}\" \"{Dash(line.UserAgent)}\" {line.DurationMs.ToString("0.###", culture)} {Dash(line.CorrelationId)}");
    }

    private static string Dash(string? value) => string.IsNullOrEmpty(value) ? "-" : value;
}

/// <summary>
/// A worker's batch of access-log entries.
/// </summary>
public sealed class AccessLogBatchModel
{
    public List<AccessLogBatchEntryModel> Entries { get; set; } = [];
}

public sealed class AccessLogBatchEntryModel
{
    public AccessLogRequestModel Request { get; set; } = new();
    public AccessLogResponseModel Response { get; set; } = new();
    public AccessLogProxyModel Proxy { get; set; } = new();
}

public sealed class AccessLogRequestModel
{
    public DateTimeOffset Timestamp { get; set; }
    public string Method { get; set; } = string.Empty;
    /// <summary>Absolute URL the client asked for.</summary>
    public Uri TargetUrl { get; set; } = new("http://localhost/");
    public long? ContentLength { get; set; }
    public string Protocol { get; set; } = string.Empty;
    public string? RemoteBrowserIp { get; set; }
    public string? UserAgent { get; set; }
}

public sealed class AccessLogResponseModel
{
    public int StatusCode { get; set; }
    public long? SizeBytes { get; set; }
    public TimeSpan Duration { get; set; }
}

public sealed class AccessLogProxyModel
{
    public Guid? SiteId { get; set; }
    public string? Location { get; set; }
}
