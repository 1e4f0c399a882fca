/*
 * Shapes that describe proxy workers and their certificates. They cover the state a worker last
 * reported, and a renewal exchange in which the worker sends a certificate signing request in PEM
 * and gets back a leaf certificate, its chain and its expiry. They also hold metadata for a served
 * certificate with its chain elements. Generation numbers are longs, like the generations in
 * SiteModel and NotificationHintModel.
 */
namespace RevProxy.Models;

public sealed class WorkerStateModel
{
    public Guid WorkerId { get; set; }
    public string WorkerName { get; set; } = string.Empty;
    public Guid RegionId { get; set; }
    public string RegionCode { get; set; } = string.Empty;
    public string Pool { get; set; } = string.Empty;
    public NodeRoleModel Roles { get; set; }
    public WorkerStatusModel Status { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    /// <summary>
    /// These hold the generations a worker has applied, the values a
    /// NotificationHintModel.Generation is compared against.
    /// </summary>
    public long AppliedConfigGeneration { get; set; }
    public long AppliedCertificateGeneration { get; set; }
    public string? LastError { get; set; }
    public bool Connected { get; set; }
    public DateTimeOffset? DecommissionedAt { get; set; }
}

public sealed class WorkerRenewCertificateRequestModel
{
    public string CertificateSigningRequestPem { get; set; } = string.Empty;
}

public sealed class WorkerRenewCertificateResponseModel
{
    public Guid WorkerId { get; set; }
    public string LeafCertificatePem { get; set; } = string.Empty;
    /// <summary>
    /// Leaf and chain come back as separate PEM strings, and one PEM string can hold several
    /// certificates.
    /// </summary>
    public string ChainPem { get; set; } = string.Empty;
    public DateTimeOffset NotAfter { get; set; }
}

public sealed class CertificateMetadataModel
{
    public Guid CertificateId { get; set; }
    public string CommonName { get; set; } = string.Empty;
    public IReadOnlyList<string> SubjectAlternativeNames { get; set; } = [];
    public string SecretReference { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public long CertificateGeneration { get; set; }
    public IReadOnlyList<CertificateChainElementModel> Chain { get; set; } = [];
    public string? AcquisitionProvider { get; set; }
    public string? AcquisitionDirectoryUrl { get; set; }
    public string? AcquisitionEmail { get; set; }
}

public sealed class CertificateChainElementModel
{
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
}
