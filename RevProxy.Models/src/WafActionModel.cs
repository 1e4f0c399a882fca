namespace RevProxy.Models;

/// <summary>
/// Action applied by a WAF rule.
/// </summary>
public enum WafActionModel : int
{
    /// <summary>
    /// Allow and Drop share values with WafDecisionKindModel; Log exists only here.
    /// </summary>
    Allow = 0,
    Drop = 1,
    Log = 2
}
