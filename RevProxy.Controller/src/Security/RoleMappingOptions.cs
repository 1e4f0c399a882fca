/*
 * Lists, for each built-in role, the incoming role values that grant it; each list defaults to one
 * lowercase name unless configured.
 */
using System.Collections.Generic;

namespace RevProxy.Controller.Security;

public sealed class RoleMappingOptions
{
    public const string SectionName = "Authentication:RoleMapping";

    public IReadOnlyList<string> Admin { get; init; } = ["revproxy.admin"];

    public IReadOnlyList<string> Operator { get; init; } = ["revproxy.operator"];

    public IReadOnlyList<string> Viewer { get; init; } = ["revproxy.viewer"];
}
