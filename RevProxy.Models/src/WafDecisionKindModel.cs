namespace RevProxy.Models;

/// <summary>
/// Common outcomes for imperative WAF controls.
/// </summary>
public enum WafDecisionKindModel : int
{
    /// <summary>
    /// Numbers match WafActionModel's Allow and Drop; keep the two aligned.
    /// </summary>
    Allow = 0,
    Drop = 1
}
