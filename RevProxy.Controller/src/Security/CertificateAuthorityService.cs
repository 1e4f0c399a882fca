/*
 * Runs a small certificate authority that issues client certificates to proxy workers.
 * EnsureInitializedAsync loads the CA certificate and key from two PEM files, first creating a
 * self-signed P-256 CA when either file is missing, and publishes the issuing chain. SignCsrAsync
 * calls it first and then signs leaf certificates over CSR keys with that CA. Initialization is
 * serialized by a semaphore. A load failure is logged and leaves the service uninitialized, so
 * later calls try again. Bad CSRs and signing errors come back as failed SignCsrResult values.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace RevProxy.Controller.Security;

/// <summary>
/// A certificate subject's common name, kept apart from free text so it is not mixed up with
/// other strings.
/// </summary>
public readonly record struct CommonName<T>(T Value);

/// <summary>
/// Error is null exactly on success. Failure results carry empty PEM strings and a default
/// NotAfter.
/// </summary>
public sealed record SignCsrResult(string? Error, string LeafPem, string ChainPem, DateTimeOffset NotAfter)
{
    public bool IsSuccess => Error is null;

    public static SignCsrResult Failure(string error) => new(error, string.Empty, string.Empty, default);
}

/// <summary>
/// The controller's own CA for worker client certificates. Its certificate and key live in
/// <see cref="CertificateAuthorityOptions.Directory"/>; the first start creates a self-signed CA
/// there, and later starts load the same one.
/// </summary>
public sealed class CertificateAuthorityService
{
    private const string CertificateFileName = "ca.crt.pem";
    private const string KeyFileName = "ca.key.pem";
    /// <summary>
    /// The extended key usage OID for TLS client authentication, placed on every leaf.
    /// </summary>
    private static readonly Oid ClientAuthentication = new("1.3.6.1.5.5.7.3.2");

    private readonly CertificateAuthorityOptions _options;
    private readonly string _directory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CertificateAuthorityService> _logger;
    /// <summary>
    /// Lets only one caller load or create the CA files at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private X509Certificate2? _caCertificate;

    public CertificateAuthorityService(
        IOptions<CertificateAuthorityOptions> options,
        IHostEnvironment environment,
        TimeProvider timeProvider,
        ILogger<CertificateAuthorityService> logger)
    {
        _options = options.Value;
        // A rooted Directory value passes through Path.Combine unchanged.
        _directory = Path.Combine(environment.ContentRootPath, _options.Directory);
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public bool IsInitialized => _caCertificate is not null;

    public string IssuingChainPem { get; private set; } = string.Empty;

    public IReadOnlyList<X509Certificate2> IssuingChainCerts { get; private set; } = [];

    public async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // Fast path without taking the lock; the check is repeated after WaitAsync because another
        // caller may have finished first.
        if (IsInitialized)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (IsInitialized)
            {
                return;
            }

            var certificatePath = Path.Combine(_directory, CertificateFileName);
            var keyPath = Path.Combine(_directory, KeyFileName);
            // If only one of the two files exists, both are written anew, and the leftover file is
            // overwritten by the new CA.
            if (!File.Exists(certificatePath) || !File.Exists(keyPath))
            {
                await CreateAsync(certificatePath, keyPath, cancellationToken);
            }

            var certificate = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
            // ExportCertificatePem ends without a line break; the added newline lets the chain
            // follow a leaf PEM directly.
            IssuingChainPem = certificate.ExportCertificatePem() + "\n";
            IssuingChainCerts = [certificate];
            _caCertificate = certificate;
            _logger.LogInformation("Worker CA {Subject} loaded from {Directory}.", certificate.Subject, _directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            _logger.LogError(ex, "Worker CA could not be loaded or created in {Directory}.", _directory);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task CreateAsync(string certificatePath, string keyPath, CancellationToken cancellationToken)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(_options.CommonName);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        // A CA with path length 0 may sign leaf certificates but no intermediate CAs.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var now = _timeProvider.GetUtcNow();
        // The validity is backdated five minutes so clocks running slightly behind still accept
        // the certificate.
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.Add(_options.CaValidity));
        Directory.CreateDirectory(_directory);
        // The key is written before the certificate. If writing the certificate fails, the next
        // start finds it missing and creates both again.
        await File.WriteAllTextAsync(keyPath, key.ExportPkcs8PrivateKeyPem(), cancellationToken);
        if (!OperatingSystem.IsWindows())
        {
            // Owner read and write only; on Windows the file keeps the directory's default
            // permissions.
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        await File.WriteAllTextAsync(certificatePath, certificate.ExportCertificatePem(), cancellationToken);
        _logger.LogInformation("Created worker CA {Subject} in {Directory}.", certificate.Subject, _directory);
    }

    /// <summary>
    /// Issues a client-authentication certificate for <paramref name="commonName"/> over the
    /// CSR's public key, once the CSR's own signature checks out. The CSR's subject is ignored.
    /// </summary>
    public async Task<SignCsrResult> SignCsrAsync(
        string csrPem,
        CommonName<string> commonName,
        IReadOnlyList<string>? subjectAlternativeNames,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        // Covers a failed initialization, in which no CA certificate was set.
        if (_caCertificate is not { } issuer)
        {
            return SignCsrResult.Failure("Certificate authority is not initialised.");
        }

        CertificateRequest csr;
        try
        {
            csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return SignCsrResult.Failure(ex.Message);
        }

        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(commonName.Value);
        var request = new CertificateRequest(subject.Build(), csr.PublicKey, HashAlgorithmName.SHA256);
        // The leaf is marked as no CA, may only sign, and is limited to client authentication. Its
        // authority key identifier ties it to this CA's key.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([ClientAuthentication], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        // Each name is added as a DNS name. A null or empty list adds no subject alternative name
        // extension.
        if (subjectAlternativeNames is { Count: > 0 })
        {
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in subjectAlternativeNames)
            {
                names.AddDnsName(name);
            }

            request.CertificateExtensions.Add(names.Build());
        }

        var now = _timeProvider.GetUtcNow();
        var notAfter = now.Add(_options.LeafValidity);
        // CertificateRequest.Create throws when a leaf outlives its issuer, so NotAfter is
        // clamped. Example: a CA expiring in 10 days and a LeafValidity of 30 days give a 10-day
        // leaf.
        if (notAfter > issuer.NotAfter.ToUniversalTime())
        {
            notAfter = issuer.NotAfter.ToUniversalTime();
        }

        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit of the first byte keeps the 16-byte big-endian serial positive in
        // its DER encoding.
        serial[0] &= 0x7F;
        try
        {
            using var leaf = request.Create(issuer, now.AddMinutes(-5), notAfter, serial);
            // Leaf NotAfter comes back as local time, so it is converted to UTC before being
            // returned.
            return new SignCsrResult(null, leaf.ExportCertificatePem() + "\n", IssuingChainPem, new DateTimeOffset(leaf.NotAfter.ToUniversalTime()));
        }
        catch (CryptographicException ex)
        {
            return SignCsrResult.Failure(ex.Message);
        }
    }
}
