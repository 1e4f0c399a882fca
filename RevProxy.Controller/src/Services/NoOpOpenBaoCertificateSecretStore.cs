/*
 * Keeps bundles in an in-memory concurrent dictionary keyed by exact reference string, with the
 * same store and retrieve contract as the file-backed store. Contents last only as long as this
 * instance.
 */
using System.Collections.Concurrent;
using RevProxy.Models;

namespace RevProxy.Controller.Services;

public sealed class NoOpOpenBaoCertificateSecretStore : ICertificateSecretStore
{
    private readonly ConcurrentDictionary<string, CertificateBundleModel> _bundles = new(StringComparer.Ordinal);

    public Task<string> StoreAsync(CertificateBundleModel bundle, CancellationToken cancellationToken)
    {
        // Same certificate and version ids give the same reference, so storing again replaces the
        // earlier bundle.
        string reference = $"openbao-noop://certificates/{bundle.CertificateId}/versions/{bundle.CertificateVersionId}";
        _bundles[reference] = bundle;
        return Task.FromResult(reference);
    }

    public Task StoreAtAsync(string reference, CertificateBundleModel bundle, CancellationToken cancellationToken)
    {
        _bundles[reference] = bundle;
        return Task.CompletedTask;
    }

    public Task<CertificateBundleModel?> RetrieveAsync(string secretReference, CancellationToken cancellationToken)
    {
        // An unknown reference leaves the bundle null, and null is returned. A null reference
        // makes the dictionary throw ArgumentNullException.
        _bundles.TryGetValue(secretReference, out CertificateBundleModel? bundle);
        return Task.FromResult(bundle);
    }
}
