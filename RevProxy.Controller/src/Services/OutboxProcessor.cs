/*
 * Polls the notification outbox table at a fixed interval and pushes each due row to workers
 * through the hint transport. ExecuteAsync runs one batch at once and then one per timer tick.
 * Each batch opens its own scope and DbContext, loads every row not yet published or failed, and
 * lets OutboxEligibility pick the due ones up to BatchSize. It then sends them one by one and
 * saves all outcomes in a single SaveChangesAsync. A failed send updates only that row's retry
 * fields, so the rest of the batch still goes out.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using RevProxy.Controller.Data;
using RevProxy.Controller.Observability;
using RevProxy.Models;

namespace RevProxy.Controller.Services;

/// <summary>
/// Delivers the queued NotificationOutbox rows through <see cref="IHintTransport"/>. A failed
/// send is retried with backoff until <see cref="OutboxProcessorOptions.MaxAttempts"/>, then the
/// row is failed permanently. It runs with no caller, so it sees every organization's rows.
/// </summary>
public sealed class OutboxProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHintTransport _transport;
    private readonly IOptions<OutboxProcessorOptions> _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<OutboxProcessor> _logger;

    public OutboxProcessor(
        IServiceScopeFactory scopeFactory,
        IHintTransport transport,
        IOptions<OutboxProcessorOptions> options,
        TimeProvider timeProvider,
        ILogger<OutboxProcessor> logger)
    {
        _scopeFactory = scopeFactory;
        _transport = transport;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PollInterval is read once, so changing it takes effect only after a restart.
        using var timer = new PeriodicTimer(_options.Value.PollInterval, _timeProvider);
        try
        {
            // The do-while form runs the first batch before any tick, right after startup.
            do
            {
                try
                {
                    await ProcessBatchAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Outbox poll failed; retrying on the next tick.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One poll: sends the due rows, oldest first, and records each outcome.
    /// </summary>
    public async Task ProcessBatchAsync(CancellationToken cancellationToken)
    {
        var options = _options.Value;
        var started = _timeProvider.GetTimestamp();
        // The DbContext is scoped, so each batch gets a fresh one and tracks no rows left over
        // from earlier polls.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<RevProxyDbContext>();

        var pending = await dbContext.NotificationOutbox
            .Where(row => row.PublishedAt == null && row.FailedPermanentlyAt == null)
            .ToListAsync(cancellationToken);
        // Now is taken once after the query and is used for every row's LastAttemptAt,
        // FailedPermanentlyAt and backoff start in this batch.
        var now = _timeProvider.GetUtcNow();
        var due = OutboxEligibility.SelectDue(pending, row => row.NextAttemptAt, row => row.CreatedAt, now, options.BatchSize);
        if (due.Count == 0)
        {
            return;
        }

        foreach (var row in due)
        {
            try
            {
                // A JSON null payload is sent as an empty hint.
                var hint = JsonSerializer.Deserialize<NotificationHintModel>(row.Payload) ?? new NotificationHintModel();
                await _transport.SendAsync(hint, cancellationToken);
                row.PublishedAt = _timeProvider.GetUtcNow();
                ControllerTelemetry.OutboxPublishedCounter.Add(1);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                row.Attempts++;
                row.LastAttemptAt = now;
                row.LastError = ex.Message;
                // Example: with MaxAttempts 5, the fifth failure marks the row failed, and the
                // query above skips it from then on.
                if (row.Attempts >= options.MaxAttempts)
                {
                    row.FailedPermanentlyAt = now;
                    ControllerTelemetry.OutboxDeadLetteredCounter.Add(1);
                    _logger.LogError(ex, "Outbox entry {OutboxId} failed permanently after {Attempts} attempts.", row.NotificationOutboxId, row.Attempts);
                }
                else
                {
                    // The delay grows with Attempts between BaseBackoff and MaxBackoff as
                    // OutboxEligibility computes it. The row is skipped until NextAttemptAt.
                    row.NextAttemptAt = now + OutboxEligibility.ComputeBackoff(row.Attempts, options.BaseBackoff, options.MaxBackoff);
                    ControllerTelemetry.OutboxFailedCounter.Add(1);
                    _logger.LogWarning(ex, "Outbox entry {OutboxId} send failed; next attempt at {NextAttemptAt}.", row.NotificationOutboxId, row.NextAttemptAt);
                }
            }
        }

        // Successes and failures of the whole batch are written in one save.
        await dbContext.SaveChangesAsync(cancellationToken);
        ControllerTelemetry.OutboxBatchDuration.Record(_timeProvider.GetElapsedTime(started).TotalMilliseconds);
    }
}
