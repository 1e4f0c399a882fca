namespace RevProxy.Controller.Services.Acme;

/// <summary>
/// Strongly-typed configuration for the ACME issuance pipeline. Sourced from the
/// <see cref="SectionName"/> section in the host's <see cref="Microsoft.Extensions.Configuration.IConfiguration"/>.
/// </summary>
public sealed class AcmeOptions
{
    /// <summary>Configuration section root ("Acme").</summary>
    public const string SectionName = "Acme";

    /// <summary>
    /// Default ACME directory URL when a policy doesn't override one. Defaults to the
    /// Let's Encrypt staging endpoint so unconfigured deployments
    /// don't burn production rate-limit quota by accident.
    /// </summary>
    public string DefaultDirectoryUrl { get; init; } = "https://acme-staging-v02.api.letsencrypt.org/directory";

    /// <summary>
    /// Maximum time a single pending challenge waits for an HTTP-01 response
    /// before being abandoned.
    /// </summary>
    public TimeSpan ChallengeTimeout { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>Polling cadence while waiting on challenge validation.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Deployment-wide fallback domain for the synthetic ACME contact email when a
    /// policy has no explicit contact. Empty by default.
    /// </summary>
    public string EmailDomain { get; init; } = string.Empty;

    /// <summary>
    /// HMAC secret used to derive the per-policy local-part of the synthetic contact
    /// email when an explicit contact is unavailable.
    /// </summary>
    public string EmailHmacSecret { get; init; } = string.Empty;

    /// <summary>Whether ACME issuance is enabled.</summary>
    public bool Enabled { get; init; } = false;
}
