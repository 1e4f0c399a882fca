/*
 * Defines plain data classes for a worker node, an audit record and a notification outbox row.
 * Each class sets its own Guid key and, where it has one, a UTC timestamp when the object is
 * constructed. Nullable navigation properties sit next to the Guid ids they match.
 */
using System;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

public sealed class WorkerEntity
{
    /// <summary>
    /// A fresh Guid is assigned when the object is built, so every new instance has its own id
    /// unless a caller overwrites it.
    /// </summary>
    public Guid WorkerId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public required string WorkerName { get; set; }
    public Guid RegionId { get; set; }
    public RegionEntity? Region { get; set; }
    /// <summary>
    /// Roles is typed as a model enum; new workers default to the frontend-worker role.
    /// </summary>
    public NodeRoleModel Roles { get; set; } = NodeRoleModel.FrontendWorker;
    public required string Pool { get; set; }
    /// <summary>
    /// Without an explicit status, a newly created worker starts as Connected.
    /// </summary>
    public WorkerStatusModel Status { get; set; } = WorkerStatusModel.Connected;
    /// <summary>
    /// Both applied generations default to 0. That is below the starting value of 1 used by
    /// SiteEntity.ConfigGeneration and CertificateEntity.CertificateGeneration.
    /// </summary>
    public long AppliedConfigGeneration { get; set; }
    public long AppliedCertificateGeneration { get; set; }
    /// <summary>
    /// LastSeenAt is never null; it is set to the UTC time of construction.
    /// </summary>
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
    public string? LastError { get; set; }
    public DateTimeOffset? DecommissionedAt { get; set; }
}

public sealed class AuditEventEntity
{
    public Guid AuditEventId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Records created without an actor are attributed to "system".
    /// </summary>
    public string Actor { get; set; } = "system";
    public required string Operation { get; set; }
    public required string ResourceType { get; set; }
    public required string ResourceId { get; set; }
    public string? Payload { get; set; }
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class NotificationOutboxEntity
{
    public Guid NotificationOutboxId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public NotificationEventTypeModel EventType { get; set; }
    public Guid? SiteId { get; set; }
    public Guid? CertificateId { get; set; }
    public long Generation { get; set; }
    /// <summary>
    /// Payload defaults to "{}", an empty JSON object, so it is never null on a new row.
    /// </summary>
    public string Payload { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? PublishedAt { get; set; }
    /// <summary>
    /// On a new row Attempts is 0 and the attempt, publish and failure timestamps are null; nothing
    /// in this class changes them.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? FailedPermanentlyAt { get; set; }
}
