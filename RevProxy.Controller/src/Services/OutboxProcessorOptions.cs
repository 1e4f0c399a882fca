using System;

namespace RevProxy.Controller.Services
{
    /// <summary>
    /// Polling and retry policy for the notification delivery outbox processor. Defaults are
    /// safe for a control-plane deployment; the registrar may bind these from configuration.
    /// </summary>
    public sealed class OutboxProcessorOptions
    {
        /// <summary>Delay between polls when the outbox is idle.</summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>Maximum rows claimed per poll.</summary>
        public int BatchSize { get; set; } = 50;

        /// <summary>Attempts before a row is recorded as failed.</summary>
        public int MaxAttempts { get; set; } = 5;

        /// <summary>Backoff after the first failed attempt.</summary>
        public TimeSpan BaseBackoff { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>Cap on the exponential backoff between attempts.</summary>
        public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(5);
    }
}
