/*
 * Turns notification hints into outbox rows tracked by the EF Core context instead of sending
 * them. A row is written only when the caller later saves that context.
 */
using System.Text.Json;
using RevProxy.Controller.Data;
using RevProxy.Models;

namespace RevProxy.Controller.Services;

public sealed class OutboxNotificationPublisher : INotificationPublisher
{
    private readonly RevProxyDbContext _dbContext;

    public OutboxNotificationPublisher(RevProxyDbContext dbContext) => _dbContext = dbContext;

    public void Enqueue(NotificationHintModel hint)
    {
        // The caller's hint is changed to schema version 1 before serialization, so the payload
        // always carries that version. The id and generation columns duplicate fields of the JSON.
        hint.SchemaVersion = 1;
        _dbContext.NotificationOutbox.Add(new NotificationOutboxEntity
        {
            EventType = hint.EventType,
            SiteId = hint.SiteId,
            CertificateId = hint.CertificateId,
            Generation = hint.Generation,
            Payload = JsonSerializer.Serialize(hint),
        });
    }
}
