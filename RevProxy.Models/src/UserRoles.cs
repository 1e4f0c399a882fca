using System;

namespace RevProxy.Models;

/// <summary>
/// Mutually-exclusive role (one bit only).
/// </summary>
[Flags]
public enum UserRoles : int
{
    /// <summary>
    /// Each role occupies one bit, although Flags would also allow a combination.
    /// </summary>
    None = 0,
    OrgMember = 1,
    OrgAdmin = 2,
    PlatformSupport = 4,
    PlatformAdmin = 8 
}
