using System;

namespace RevProxy.Models;

/// <summary>
/// Per-site configuration flags. Values are bit-distinct and OR-combinable.
/// </summary>
[Flags]
public enum SiteFeatures
{
    None = 0,
    RequireHttps = 1,
    RequireTls13 = 2,
    EnableHttp2 = 4,
    EnableWebSockets = 8,
    EnableGrpc = 16,
    /// <summary>
    /// 32 is unused; new features must pick an unused bit, never reuse 64.
    /// </summary>
    IgnoreOriginCertificateVerification = 64,
}
