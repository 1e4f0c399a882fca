using System.Collections.Concurrent;
using RevProxy.Models;

namespace RevProxy.Controller.Realtime;

/// <summary>
/// In-memory registry mapping a SignalR connection to its
/// (siteId, filter) subscription. Writes happen only on
/// Subscribe/Unsubscribe/Disconnect, so a ConcurrentDictionary is
/// plenty for the panel's scale.
/// </summary>
public sealed class AccessLogSubscriptionRegistry
{
    private readonly ConcurrentDictionary<string, AccessLogSubscription> _subscriptions = new();

    public void Set(string connectionId, Guid siteId, AccessLogFilter? filter)
    {
        _subscriptions[connectionId] = new AccessLogSubscription(siteId, filter);
    }

    public bool Remove(string connectionId)
    {
        return _subscriptions.TryRemove(connectionId, out _);
    }

    public IEnumerable<KeyValuePair<string, AccessLogSubscription>> Snapshot()
    {
        // ConcurrentDictionary enumeration is itself safe under concurrent writes,
        // so it is returned directly rather than copied.
        return _subscriptions;
    }

    public int Count => _subscriptions.Count;
}
