/*
 * Certificate provider that does no work: acquisition and renewal both finish at once with a
 * not-supported result carrying the "noop" provider name.
 */
namespace RevProxy.Controller.Services;

public sealed class NoOpCertificateAcquisitionProvider : ICertificateAcquisitionProvider
{
    public string ProviderName => "noop";

    public Task<CertificateAcquisitionResult> AcquireAsync(CertificateAcquisitionRequest request, CancellationToken cancellationToken)
    {
        // The task is already complete, and the request and cancellation token are never read.
        return Task.FromResult(CertificateAcquisitionResult.NotSupported(ProviderName));
    }

    public Task<CertificateAcquisitionResult> RenewAsync(CertificateAcquisitionRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(CertificateAcquisitionResult.NotSupported(ProviderName));
    }
}
