using RevProxy.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RevProxy.Controller.Services;

/// <summary>
/// Parse result for a certificate and its chain: either a bundle or an error.
/// </summary>
public sealed record CertificateParseResult(ParsedCertificateBundle? Bundle, string? Error)
{
    /// <summary>
    /// Valid only when no error and a bundle are both present; a result with both null, or both
    /// set, counts as invalid.
    /// </summary>
    public bool IsValid => Error is null && Bundle is not null;
}

/// <summary>
/// Parsed certificate bundle with extracted metadata.
/// </summary>
public sealed record ParsedCertificateBundle(
    string CommonName,
    IReadOnlyList<string> SubjectAlternativeNames,
    DateTimeOffset NotAfter,
    DateTimeOffset NotBefore,
    IReadOnlyList<CertificateChainElementModel> Chain);
