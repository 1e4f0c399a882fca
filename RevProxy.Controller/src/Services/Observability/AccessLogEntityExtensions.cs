/*
 * Projects a persisted access-log row into the wire model that the broadcaster sends to Hub
 * connections, building it at most once per row and copying the columns positionally, so their
 * order must match the model's constructor.
 */
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Models;

namespace RevProxy.Controller.Services.Observability;

/// <summary>
/// SpecifyKind only relabels OccurredAt as UTC without moving its clock value, so a stored 12:00
/// becomes 12:00+00:00.
/// </summary>
internal static class AccessLogEntityExtensions
{
    /// <summary>Projects a persisted row to the wire model; the stored timestamp is treated as UTC.</summary>
    public static AccessLogLineModel ToLineModel(this AccessLogEntity row) =>
        new(
            row.AccessLogId,
            new DateTimeOffset(DateTime.SpecifyKind(row.OccurredAt, DateTimeKind.Utc)),
            row.SiteId,
            row.ClientIp,
            row.Method,
            row.Path,
            row.Query,
            row.Protocol,
            row.Status,
            row.ResponseBytes,
            row.DurationMs,
            row.UserAgent,
            row.Referer,
            row.RouteId,
            row.ClusterId,
            row.DestinationId,
            row.CorrelationId,
            row.Sni,
            row.TlsProtocol,
            row.WafDecision,
            row.WafRuleId);
}
