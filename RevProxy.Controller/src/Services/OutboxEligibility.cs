using System;
using System.Collections.Generic;
using System.Linq;

namespace RevProxy.Controller.Services
{
    /// <summary>
    /// Pure helpers for restart-safe notification delivery retry. The outbox row's
    /// <c>NextAttemptAt</c> column is the persistent retry schedule: null means due now,
    /// a future instant means the processor must not retry before then. Kept free of EF and
    /// services so the policy is unit-testable without a database.
    /// </summary>
    public static class OutboxEligibility
    {
        /// <summary>A row is due when it has no recorded next attempt, or that instant has passed.</summary>
        public static bool IsDue(DateTimeOffset? nextAttemptAt, DateTimeOffset now)
        {
            return nextAttemptAt == null || nextAttemptAt.Value <= now;
        }

        /// <summary>
        /// Selects due rows oldest-first (by <paramref name="createdAtSelector"/>) and keeps the
        /// first <paramref name="batchSize"/>. Future-scheduled rows are skipped, not consumed.
        /// </summary>
        public static IReadOnlyList<T> SelectDue<T>(
            IEnumerable<T> candidates,
            Func<T, DateTimeOffset?> nextAttemptSelector,
            Func<T, DateTimeOffset> createdAtSelector,
            DateTimeOffset now,
            int batchSize)
        {
            // Filtering before Take means rows scheduled for later never use up batch slots; ties
            // in creation time keep their input order because OrderBy is stable.
            return candidates
                .Where(candidate => IsDue(nextAttemptSelector(candidate), now))
                .OrderBy(createdAtSelector)
                .Take(batchSize)
                .ToList();
        }

        /// <summary>
        /// Exponential backoff for a failed attempt: <paramref name="baseBackoff"/> after the
        /// first failure, doubling per additional attempt, capped at
        /// <paramref name="maxBackoff"/>. Zero attempts yields the base.
        /// </summary>
        public static TimeSpan ComputeBackoff(int attempts, TimeSpan baseBackoff, TimeSpan maxBackoff)
        {
            if (attempts <= 0)
            {
                // Zero or negative attempts return the base uncapped, so a base above the maximum
                // is returned unchanged.
                return baseBackoff;
            }

            // Capping the exponent at 10 bounds the multiplier at 512 and keeps Math.Pow finite
            // for huge attempt counts. With a 2 s base, attempt 3 gives 8 s and attempt 12 gives
            // 1024 s before the cap applies.
            int exponent = Math.Min(attempts, 10);
            var seconds = baseBackoff.TotalSeconds * Math.Pow(2, exponent - 1);
            // With the 5-minute default cap, a 2 s base reaches 300 s from attempt 9 onward.
            return TimeSpan.FromSeconds(Math.Min(seconds, maxBackoff.TotalSeconds));
        }
    }
}
