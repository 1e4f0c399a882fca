/*
 * Stores the site and optional filter as the connection's subscription, keyed by connection id.
 */
using RevProxy.Models;

namespace RevProxy.Controller.Realtime;

public sealed partial class AccessLogSubscriptionRegistry
{
    public void Set(string connectionId, Guid siteId, AccessLogFilter? filter)
    {
        _subscriptions[connectionId] = new AccessLogSubscription(siteId, filter);
    }
}
