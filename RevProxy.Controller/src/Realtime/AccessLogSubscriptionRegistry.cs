using System.Collections.Concurrent;

namespace RevProxy.Controller.Realtime;

/// <summary>
/// Per-subscription state Hub keeps per connection. SiteId is the only required field
/// (subscriptions are site-scoped for operators); Filter narrows the stream further
/// ("live tail with filters").
/// </summary>
/// <param name="SiteId">Subscribed site. Always required.</param>
/// <param name="Filter">Optional client-supplied filter; null = broadcast every persisted row for the site.</param>
public sealed record AccessLogSubscription(Guid SiteId, Models.AccessLogFilter? Filter);

/// <summary>
/// Process-local map of <c>connection-id → AccessLogSubscription</c> the Hub uses to
/// decide which connections receive each persisted access-log row.
/// </summary>
/// <remarks>
/// The cardinality is bounded (sub-thousand SSE connections per Controller replica) so a
/// <see cref="ConcurrentDictionary{TKey,TValue}"/>-backed registry is the right size. A
/// horizontally sharded Controller would route broadcasts via a shared message bus +
/// per-node Hub gateway; the registry stays per-node.
/// </remarks>
public sealed partial class AccessLogSubscriptionRegistry
{
    /// <summary>
    /// Keys compare ordinally, so connection ids that differ only in case are kept as separate
    /// subscriptions.
    /// </summary>
    private readonly ConcurrentDictionary<string, AccessLogSubscription> _subscriptions = new(StringComparer.Ordinal);

    /// <summary>Insert or replace the subscription for a connection id.</summary>
    public void Set(string connectionId, AccessLogSubscription subscription)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionId);
        ArgumentNullException.ThrowIfNull(subscription);
        // Indexer assignment replaces any earlier subscription for the same connection, so
        // re-subscribing moves a connection to the new site and filter instead of adding a second
        // entry.
        _subscriptions[connectionId] = subscription;
    }

    /// <summary>Drop a subscription when a Hub connection drops. Idempotent on unknown ids.</summary>
    public void Remove(string connectionId)
    {
        // Null or empty ids return early instead of throwing, so a disconnect handler can call
        // this without checking the id first.
        if (string.IsNullOrEmpty(connectionId))
        {
            return;
        }
        _subscriptions.TryRemove(connectionId, out _);
    }

    /// <summary>Number of currently-registered subscriptions. Diagnostic only.</summary>
    public int Count => _subscriptions.Count;

    /// <summary>Point-in-time snapshot in <c>connection-id, subscription</c> shape.</summary>
    public IReadOnlyDictionary<string, AccessLogSubscription> Snapshot() =>
        new Dictionary<string, AccessLogSubscription>(_subscriptions, StringComparer.Ordinal);
}
