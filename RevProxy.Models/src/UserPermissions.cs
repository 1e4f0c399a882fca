using System;

namespace RevProxy.Models;

/// <summary>
/// Fine‑grained permission flags (each bit can be combined).
///
/// Adding a new bit: append at the next free position (next power of two); never
/// renumber or reuse a value.
/// </summary>
[Flags]
public enum UserPermissions : long
{
    None                     = 0L,
    /// <summary>
    /// Values are 64-bit; shifts must stay on long literals, since a plain int shift past 31 would
    /// wrap and collide.
    /// </summary>
    IsPlatformAdmin          = 1L << 0,
    CanManageOrganizations   = 1L << 1,
    CanViewAllOrgs           = 1L << 2,
    CanManageJoinTokens     = 1L << 3,
    CanManageRegions         = 1L << 4,
    CanReplayOutbox          = 1L << 5,
    CanManageSites           = 1L << 6,
    CanManageCertificates    = 1L << 7,
    CanReadAudit             = 1L << 8,
    CanManageOrgUsers        = 1L << 9,
    CanManageServiceAccounts = 1L << 10
}
