/*
 * Holds join tokens scoped to an organization, region and pool, and the worker certificates issued
 * to workers. Each issued certificate can record the join token it came from and the certificate
 * that superseded it. Revocations are kept as separate rows keyed by thumbprint.
 */
using System;

namespace RevProxy.Controller.Data;

public sealed class JoinTokenEntity
{
    public Guid JoinTokenId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public required string TokenHash { get; set; }
    public Guid RegionId { get; set; }
    public RegionEntity? Region { get; set; }
    public required string Pool { get; set; }
    /// <summary>
    /// WorkerName is optional on a token.
    /// </summary>
    public string? WorkerName { get; set; }
    public required string IssuedBy { get; set; }
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// ExpiresAt has no initializer, so it stays default(DateTimeOffset) unless the caller sets it.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// On a new token, ConsumedAt, ConsumedByWorkerId and RevokedAt are all null.
    /// </summary>
    public DateTimeOffset? ConsumedAt { get; set; }
    public Guid? ConsumedByWorkerId { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed class WorkerCertificateEntity
{
    public Guid WorkerCertificateId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public Guid WorkerId { get; set; }
    public required string Thumbprint { get; set; }
    public required string SerialNumber { get; set; }
    public required string LeafCertificatePem { get; set; }
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// NotAfter also has no default; it must be assigned or it remains default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset NotAfter { get; set; }
    public Guid? IssuedFromJoinTokenId { get; set; }
    public Guid? SupersededByCertificateId { get; set; }
}

public sealed class RevokedWorkerCertificateEntity
{
    public Guid RevokedWorkerCertificateId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// A revocation row carries no organization id, and WorkerId may be null.
    /// </summary>
    public required string Thumbprint { get; set; }
    public Guid? WorkerId { get; set; }
    public required string RevokedBy { get; set; }
    public DateTimeOffset RevokedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? Reason { get; set; }
}
