/*
 * Reports whether the EF Core context can reach its database: a successful connection is Healthy,
 * a false result is Unhealthy, and any exception is caught rather than propagated.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RevProxy.Controller.Data;

namespace RevProxy.Controller.Observability;

public sealed class DatabaseHealthCheck : IHealthCheck
{
    private readonly RevProxyDbContext _dbContext;

    public DatabaseHealthCheck(RevProxyDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            var canConnect = await _dbContext.Database.CanConnectAsync(cancellationToken);
            return canConnect
                ? HealthCheckResult.Healthy("Database connection succeeded.")
                : HealthCheckResult.Unhealthy("Database connection failed.");
        }
        catch (Exception ex)
        {
            // This includes cancellation of the passed token; the exception is attached to the
            // Unhealthy result.
            return HealthCheckResult.Unhealthy("Database connection threw.", ex);
        }
    }
}
