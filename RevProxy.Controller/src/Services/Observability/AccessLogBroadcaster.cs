using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Controller.Realtime;
using RevProxy.Models;

namespace RevProxy.Controller.Services.Observability;

/// <summary>
/// Pushes persisted access-log rows to every Hub connection whose subscription matches
/// the row's site and optional filter.
/// </summary>
public sealed class AccessLogBroadcaster
{
    /// <summary>Client method name each matching line is sent to.</summary>
    public const string LineMethodName = "Line";

    private readonly AccessLogSubscriptionRegistry _registry;
    private readonly IHubContext<AccessLogStreamHub> _hub;
    private readonly ILogger<AccessLogBroadcaster> _logger;

    public AccessLogBroadcaster(
        AccessLogSubscriptionRegistry registry,
        IHubContext<AccessLogStreamHub> hub,
        ILogger<AccessLogBroadcaster> logger)
    {
        _registry = registry;
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Sends each row to the matching subscribers. Push failures for a single connection
    /// are logged and skipped.
    /// </summary>
    public async Task BroadcastAsync(IReadOnlyList<AccessLogEntity> persistedRows, CancellationToken cancellationToken)
    {
        if (persistedRows.Count == 0 || _registry.Count == 0)
        {
            return;
        }

        // Copying to an array once per batch means subscribe and unsubscribe calls made during the
        // awaits below don't change who receives this batch; a connection removed mid-batch may
        // still be sent lines.
        var subscriptions = _registry.Snapshot().ToArray();
        foreach (var row in persistedRows)
        {
            // The wire model is built lazily, at most once per row, and only when some subscriber
            // matches; rows nobody wants are never projected.
            AccessLogLineModel? line = null;
            foreach (var (connectionId, subscription) in subscriptions)
            {
                if (row.SiteId != subscription.SiteId || !MatchesFilter(row, subscription.Filter))
                {
                    continue;
                }

                line ??= row.ToLineModel();
                try
                {
                    // Sends are awaited one at a time, so a batch costs roughly rows × matching
                    // connections round-trips in sequence.
                    await _hub.Clients.Client(connectionId).SendAsync(LineMethodName, line, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // The failure is caught per connection, so one bad connection doesn't stop
                    // delivery to the rest. Cancellation of the batch itself is not caught and ends
                    // the loops.
                    _logger.LogDebug(ex, "Access-log line push to connection {ConnectionId} failed; dropping.", connectionId);
                }
            }
        }
    }

    internal static bool MatchesFilter(AccessLogEntity row, AccessLogFilter? filter)
    {
        if (filter is null)
        {
            return true;
        }

        var statusClasses = filter.StatusClasses;
        // Integer division gives the class digit: 404 / 100 = 4, 503 / 100 = 5. A null or empty
        // set means no status narrowing.
        if (statusClasses is { Count: > 0 } && !statusClasses.Contains(row.Status / 100))
        {
            return false;
        }

        // Null or empty path text means no path narrowing. Otherwise the match is
        // case-insensitive: "API" matches "/v1/api/users".
        if (!string.IsNullOrEmpty(filter.PathSubstring)
            && row.Path.IndexOf(filter.PathSubstring, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        return true;
    }
}
