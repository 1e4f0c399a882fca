/*
 * Holds the controller's shared tracing and metrics instruments as static fields, created once
 * when the class is first used: one ActivitySource and one Meter, both named RevProxy.Controller,
 * plus counters and a histogram made from that Meter. Callers record into these fields directly;
 * nothing here records values itself.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace RevProxy.Controller.Observability;

/// <summary>
/// ActivitySource + Meter inventory for the controller process.
/// </summary>
public static class ControllerTelemetry
{
    /// <summary>
    /// Listeners and exporters pick up sources and meters by name, so these strings must match
    /// whatever registration subscribes to them.
    /// </summary>
    public const string ActivitySourceName = "RevProxy.Controller";
    public const string MeterName = "RevProxy.Controller";

    public static readonly ActivitySource ActivitySource = new(ActivitySourceName);
    public static readonly Meter Meter = new(MeterName);

    /// <summary>
    /// Counters only take non-negative long increments; outbox failures and dead letters are
    /// counted separately from successes.
    /// </summary>
    public static readonly Counter<long> OutboxPublishedCounter =
        Meter.CreateCounter<long>("revproxy.outbox.published_total", description: "Outbox entries published successfully.");

    public static readonly Counter<long> OutboxFailedCounter =
        Meter.CreateCounter<long>("revproxy.outbox.failed_total", description: "Outbox publish attempts that failed (will retry).");

    public static readonly Counter<long> OutboxDeadLetteredCounter =
        Meter.CreateCounter<long>("revproxy.outbox.dead_lettered_total", description: "Outbox entries that exhausted retries.");

    /// <summary>
    /// Doubles allow fractional milliseconds per batch.
    /// </summary>
    public static readonly Histogram<double> OutboxBatchDuration =
        Meter.CreateHistogram<double>("revproxy.outbox.batch_duration_ms", unit: "ms", description: "Time spent processing one outbox sweep batch.");

    public static readonly Counter<long> WorkerJoinAttemptedCounter =
        Meter.CreateCounter<long>("revproxy.worker.join_attempted_total", description: "Worker join attempts seen.");

    public static readonly Counter<long> WorkerJoinSucceededCounter =
        Meter.CreateCounter<long>("revproxy.worker.join_succeeded_total", description: "Worker joins that produced a signed leaf.");

    public static readonly Counter<long> WorkerCertificateRenewedCounter =
        Meter.CreateCounter<long>("revproxy.worker.certificate_renewed_total", description: "Worker certificate renewals via /worker/renew-certificate.");

    public static readonly Counter<long> WorkerCertificateRevokedCounter =
        Meter.CreateCounter<long>("revproxy.worker.certificate_revoked_total", description: "Worker certs added to the revocation cache.");
}
