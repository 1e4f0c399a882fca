namespace RevProxy.Models;

/// <summary>
/// Lifecycle states an organization can occupy.
/// </summary>
public enum OrganizationStatus : int
{
    /// <summary>
    /// Values are numeric and ordinal; reordering would change stored states.
    /// </summary>
    Active = 0,
    Suspended = 1,
    Trial = 2,
    Decommissioned = 3
}
