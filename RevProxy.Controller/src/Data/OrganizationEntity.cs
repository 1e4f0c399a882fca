/*
 * Holds organizations and the users and service accounts that can belong to them. Ids and creation
 * times are init-only, so they can be set only during construction or an object initializer. Users
 * and service accounts have nullable organization ids, so either can exist without an
 * organization.
 */
using System;
using System.Collections.Generic;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

public sealed class OrganizationEntity
{
    public Guid OrganizationId { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    /// <summary>
    /// Status has no initializer and starts at the enum's zero value.
    /// </summary>
    public OrganizationStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The limits are nullable; null means no limit value has been stored.
    /// </summary>
    public int? MaxSites { get; set; }
    public long? MaxBandwidthBytesPerMonth { get; set; }
    /// <summary>
    /// The lists are get-only: their contents can change, but the list instances themselves cannot
    /// be replaced.
    /// </summary>
    public List<UserEntity> Users { get; } = new();
    public List<ServiceAccountEntity> ServiceAccounts { get; } = new();
}

public sealed class UserEntity
{
    public Guid UserId { get; init; } = Guid.NewGuid();
    public string? ExternalSub { get; set; }
    public required string Email { get; set; }
    /// <summary>
    /// Roles defaults to the enum's zero value when not set.
    /// </summary>
    public UserRoles Roles { get; set; }
    public Guid? OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public DateTimeOffset InvitedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public bool Disabled { get; set; }
}

public sealed class ServiceAccountEntity
{
    public Guid ServiceAccountId { get; init; } = Guid.NewGuid();
    public required string ClientId { get; set; }
    public Guid? OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public UserRoles Roles { get; set; }
    public required string Description { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool Disabled { get; set; }
}
