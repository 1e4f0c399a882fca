using RevProxy.Models;

namespace RevProxy.Controller.Services;

/// <summary>
/// Queues a change notice for proxy workers; it is stored with the caller's unit of work.
/// </summary>
public interface INotificationPublisher
{
    void Enqueue(NotificationHintModel hint);
}

/// <summary>
/// Delivers one change notice to the connected proxy workers.
/// </summary>
public interface IHintTransport
{
    Task SendAsync(NotificationHintModel hint, CancellationToken cancellationToken);
}
