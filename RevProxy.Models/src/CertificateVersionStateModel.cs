namespace RevProxy.Models;

/// <summary>
/// Persisted lifecycle state for a wildcard / incremental certificate version.
/// </summary>
public enum CertificateVersionStateModel : int
{
    /// <summary>
    /// Stored as numbers; append new states and never renumber existing ones.
    /// </summary>
    Staged = 0,
    Active = 1,
    Inactive = 2,
    Deprecated = 3,
}
