namespace RevProxy.Controller.Services.Acme;

/// <summary>
/// Tunables for the automatic-renewal scanner. Sourced from the
/// <see cref="SectionName"/> section in <c>appsettings.json</c> via the
/// <see cref="Microsoft.Extensions.Options.IOptions{TOptions}"/> pattern.
/// </summary>
public sealed class AcmeRenewalOptions
{
    /// <summary>Configuration section root (<c>Acme:Renewal</c>).</summary>
    public const string SectionName = "Acme:Renewal";

    /// <summary>Scan cadence.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Renewal eligibility window — certificates whose <c>NotAfter</c> falls inside
    /// <c>now + RenewalWindow</c> are queued for renewal.
    /// </summary>
    public TimeSpan RenewalWindow { get; init; } = TimeSpan.FromDays(30);

    /// <summary>
    /// Initial delay before the first scan tick after worker startup.
    /// </summary>
    public TimeSpan StartupDelay { get; init; } = TimeSpan.FromMinutes(1);
}
