/*
 * Holds certificate data. A certificate owns its subject alternative names and a list of versions,
 * and each version carries its own secret reference and state. The file also stores ACME account
 * details per organization, plus bindings that tie a site's host name to one certificate and one
 * exact version.
 */
using System;
using System.Collections.Generic;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

public sealed class CertificateEntity
{
    public Guid CertificateId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public required string CommonName { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new certificate never has a null name list.
    /// </summary>
    public List<string> SubjectAlternativeNames { get; set; } = new();
    public required string SecretReference { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// The generation starts at 1, not 0.
    /// </summary>
    public long CertificateGeneration { get; set; } = 1;
    /// <summary>
    /// Defaults to "[]", an empty JSON array.
    /// </summary>
    public string ChainMetadataJson { get; set; } = "[]";
    public string? AcquisitionProvider { get; set; }
    public string? AcquisitionDirectoryUrl { get; set; }
    public string? AcquisitionEmail { get; set; }
    public List<CertificateVersionEntity> Versions { get; set; } = new();
}

public sealed class CertificateVersionEntity
{
    public Guid CertificateVersionId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public Guid CertificateId { get; set; }
    public CertificateEntity? Certificate { get; set; }
    /// <summary>
    /// New versions are numbered from 1.
    /// </summary>
    public int VersionNumber { get; set; } = 1;
    public required string SecretReference { get; set; }
    /// <summary>
    /// With no initializer, State holds the enum's zero value until it is set.
    /// </summary>
    public CertificateVersionStateModel State { get; set; }
    public DateTimeOffset? ActivatedAt { get; set; }
}

public sealed class AcmeAccountEntity
{
    public Guid AcmeAccountId { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public OrganizationEntity? Organization { get; set; }
    public required string DirectoryUrl { get; set; }
    public required string ContactEmail { get; set; }
    public required string AccountKeyPem { get; set; }
    public required string AccountUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A binding holds only Guid ids with no navigation properties. The site, certificate and version
/// it names are linked by id alone.
/// </summary>
public sealed class SiteCertificateBindingEntity
{
    public Guid SiteCertificateBindingId { get; set; } = Guid.NewGuid();
    public Guid SiteId { get; set; }
    public Guid CertificateId { get; set; }
    public Guid CertificateVersionId { get; set; }
    public required string HostName { get; set; }
}
