/*
 * Reads the bootstrap admin list from the PlatformBootstrap section as one comma-separated string.
 */
using System;
using System.Collections.Generic;

namespace RevProxy.Controller.Security;

public sealed class PlatformBootstrapOptions
{
    public const string SectionName = "PlatformBootstrap";

    public string AdminEmails { get; init; } = string.Empty;

    public IReadOnlyList<string> GetAdminEmails()
    {
        if (string.IsNullOrWhiteSpace(AdminEmails))
        {
            return Array.Empty<string>();
        }

        // Entries are trimmed and then empty ones are dropped, so " a , ,b" yields two entries,
        // "a" and "b".
        return AdminEmails.Split(
            new[] { ',' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
