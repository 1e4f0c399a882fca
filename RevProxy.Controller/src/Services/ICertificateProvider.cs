/*
 * Records carry a certificate request (name, alternative names, optional provider settings) and
 * its outcome, with a shortcut result for unsupported providers.
 */
using RevProxy.Models;

namespace RevProxy.Controller.Services;

public sealed record CertificateAcquisitionRequest(
    string CommonName,
    IReadOnlyList<string> SubjectAlternativeNames,
    IReadOnlyDictionary<string, string>? ProviderOptions = null);

public sealed record CertificateAcquisitionResult(
    bool Acquired,
    CertificateBundleModel? Bundle,
    string? Error)
{
    /// <summary>
    /// Yields Acquired false, no bundle, and an error naming the provider.
    /// </summary>
    public static CertificateAcquisitionResult NotSupported(string providerName)
        => new(false, null, $"Provider '{providerName}' does not support certificate acquisition in this build.");
}
