namespace RevProxy.Models;

/// <summary>
/// Kind of change notification sent to a proxy node.
/// </summary>
public enum NotificationEventTypeModel : int
{
    /// <summary>
    /// Sent and stored numerically; new kinds must take new values.
    /// </summary>
    SiteConfigUpdated = 0,
    CertificateUpdated = 1,
    WorkerReconcileRequested = 2
}
