/*
 * Holds regions and the public IP addresses listed for each one. A region keeps its addresses in a
 * collection, and each address points back through RegionId.
 */
using System;
using System.Collections.Generic;

namespace RevProxy.Controller.Data;

public sealed class RegionEntity
{
    public Guid RegionId { get; set; } = Guid.NewGuid();
    public required string Code { get; set; }
    public required string DisplayName { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public ICollection<RegionPublicIpAddressEntity> PublicIpAddresses { get; set; }
        = new List<RegionPublicIpAddressEntity>();
}

public sealed class RegionPublicIpAddressEntity
{
    public Guid RegionPublicIpAddressId { get; set; } = Guid.NewGuid();
    public Guid RegionId { get; set; }
    public RegionEntity? Region { get; set; }
    /// <summary>
    /// The address is kept as a string; nothing here parses or checks it.
    /// </summary>
    public required string IpAddress { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
