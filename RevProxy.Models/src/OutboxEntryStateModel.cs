namespace RevProxy.Models;

/// <summary>
/// Outbox lifecycle states.
/// </summary>
public enum OutboxEntryStateModel : int
{
    /// <summary>
    /// Numeric values are fixed; only Pending entries remain to be published.
    /// </summary>
    Pending = 0,
    Published = 1,
    DeadLettered = 2
}
