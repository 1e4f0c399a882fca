namespace RevProxy.Controller.Services.Telemetry;

public sealed class TelemetryRetentionOptions
{
    public const string SectionName = "Telemetry:Retention";

    /// <summary>
    /// How long raw access-log rows are kept; downloads never reach further back.
    /// </summary>
    public TimeSpan RawAccessLog { get; init; } = TimeSpan.FromDays(7);
}
