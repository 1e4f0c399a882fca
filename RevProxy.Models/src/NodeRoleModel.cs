using System;

namespace RevProxy.Models;

/// <summary>
/// Role a proxy node runs as. Flags compose so a single process can
/// simultaneously be a <c>Controller</c> and a <c>FrontendWorker</c>.
/// </summary>
[Flags]
public enum NodeRoleModel : int
{
    None          = 0,
    Controller    = 1,
    /// <summary>
    /// Value 3 means both roles; test with HasFlag, not equality.
    /// </summary>
    FrontendWorker    = 2
}
