/*
 * Holds one organization's setting, addressed by category and key, with its value as JSON text and
 * who last updated it; UpdatedAt has no default.
 */
using System;

namespace RevProxy.Controller.Data;

public sealed class SystemSettingEntity
{
    public Guid OrganizationId { get; set; }
    public required string Category { get; set; }
    public required string Key { get; set; }
    public required string ValueJson { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public required string UpdatedBy { get; set; }
}
