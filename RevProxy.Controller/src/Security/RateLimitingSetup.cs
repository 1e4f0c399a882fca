using System;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RevProxy.Controller.Security;

/// <summary>
/// Fixed-window public rate limit.
///
/// Limit: 300 requests / source IP / 1 minute by default.
///
/// Exclusions: requests under `/worker/...` and `/health` do NOT
/// share the public-IP partition; they are routed to a no-limiter
/// partition.
///
/// Tunable limit shape lives in `RateLimiting:PermitsPerMinute`
/// (default 300). If the configured value is 0 or negative, the
/// limiter is disabled entirely (every request goes through).
/// </summary>
public static class RateLimitingSetup
{
    public const string BypassPartitionKey = "bypass";

    public static IServiceCollection AddRevProxyRateLimiting(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // An absent key falls back to 300; an explicit 0 or negative value selects the no-limit
        // branch below.
        var permits = configuration.GetValue<int?>("RateLimiting:PermitsPerMinute") ?? 300;

        if (permits <= 0)
        {
            services.AddRateLimiter(options =>
            {
                // Every request shares the one no-limiter partition, so nothing is ever rejected.
                options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(_ =>
                    RateLimitPartition.GetNoLimiter(BypassPartitionKey));
            });
            return services;
        }

        services.AddRateLimiter(options =>
        {
            // Without this the middleware rejects with its own default status rather than 429.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
            {
                // Worker and health requests bypass the public IP partition.
                if (IsBypassedPath(httpContext.Request.Path))
                {
                    return RateLimitPartition.GetNoLimiter(BypassPartitionKey);
                }

                // Clients with no known remote address all share the single "unknown" partition
                // and its one budget.
                var partitionKey = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                return RateLimitPartition.GetFixedWindowLimiter(partitionKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = permits,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    AutoReplenishment = true,
                });
            });
        });

        return services;
    }

    /// <summary>
    /// Prefix match ignoring case: "/health" also matches "/healthz" and "/health/live", while
    /// "/worker" without a trailing slash is still limited.
    /// </summary>
    internal static bool IsBypassedPath(PathString path)
    {
        if (!path.HasValue)
        {
            return false;
        }

        var value = path.Value!;
        return value.StartsWith("/worker/", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("/health", StringComparison.OrdinalIgnoreCase);
    }
}
