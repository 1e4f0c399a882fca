/*
 * Reports whether the worker certificate authority is ready: Healthy once
 * CertificateAuthorityService reports IsInitialized, otherwise Degraded rather than Unhealthy, so
 * an uninitialised CA is flagged without the check counting as failed.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RevProxy.Controller.Security;

namespace RevProxy.Controller.Observability;

public sealed class CertificateAuthorityHealthCheck : IHealthCheck
{
    private readonly CertificateAuthorityService certificateAuthority;

    public CertificateAuthorityHealthCheck(CertificateAuthorityService certificateAuthority)
    {
        this.certificateAuthority = certificateAuthority;
    }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        // Only reads the flag; the check never starts initialisation itself.
        if (certificateAuthority.IsInitialized)
        {
            return Task.FromResult(HealthCheckResult.Healthy("Worker CA initialised."));
        }

        return Task.FromResult(HealthCheckResult.Degraded("Worker CA not yet initialised; /worker/ca-chain will return 503."));
    }
}
