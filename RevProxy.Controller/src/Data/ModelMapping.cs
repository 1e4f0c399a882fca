/*
 * Turns persistence entities into the model objects the rest of the controller returns, using one
 * ToModel extension overload per entity type. Site mapping builds its routes, clusters and
 * upstream certificate authorities through the matching overloads, and cluster mapping does the
 * same for its destinations, so a whole site graph comes out of a single call. Child collections
 * are rebuilt into new collections, while list-like properties such as HostNames, Features, Hosts,
 * Roles and SubjectAlternativeNames are assigned as they are. Certificate chain metadata is parsed
 * from JSON, and a worker's Connected flag is derived from its status.
 */
using System.Text.Json;
using RevProxy.Models;

namespace RevProxy.Controller.Data;

public static class ModelMapping
{
    /// <summary>
    /// Maps a site and every loaded child, so the Routes, Clusters, WafRules and
    /// UpstreamCertificateAuthorities collections must be present on the entity before this is
    /// called.
    /// </summary>
    public static SiteModel ToModel(this SiteEntity site)
    {
        return new SiteModel
        {
            SiteId = site.SiteId,
            OrganizationId = site.OrganizationId,
            DisplayName = site.DisplayName,
            HostNames = site.HostNames,
            Status = site.Status,
            ConfigGeneration = site.ConfigGeneration,
            Routes = [.. site.Routes.Select(route => route.ToModel())],
            Clusters = [.. site.Clusters.Select(cluster => cluster.ToModel())],
            RegionId = site.RegionId,
            RegionCode = site.Region?.Code,
            AcmeDirectoryUrl = site.AcmeDirectoryUrl,
            AcmeAccountEmail = site.AcmeAccountEmail,
            Features = site.Features,
            ActivityTimeoutSeconds = site.ActivityTimeoutSeconds,
            WafRules = [.. site.WafRules],
            UpstreamCertificateAuthorities = [.. site.UpstreamCertificateAuthorities.Select(ca => ca.ToModel())],
        };
    }

    public static UpstreamCaModel ToModel(this UpstreamCaEntity ca) =>
        new()
        {
            UpstreamCaId = ca.UpstreamCaId,
            SiteId = ca.SiteId,
            Pem = ca.Pem,
            Subject = ca.Subject,
            ThumbprintSha256 = ca.ThumbprintSha256,
            NotBefore = ca.NotBefore,
            NotAfter = ca.NotAfter,
            CreatedAt = ca.CreatedAt,
        };

    public static RouteModel ToModel(this RouteEntity route)
    {
        return new RouteModel
        {
            RouteId = route.RouteId,
            SiteId = route.SiteId,
            ClusterId = route.ClusterId,
            MatchPath = route.MatchPath,
            Hosts = route.Hosts,
            Order = route.Order,
            IsEnabled = route.IsEnabled,
        };
    }

    public static ClusterModel ToModel(this ClusterEntity cluster)
    {
        return new ClusterModel
        {
            ClusterId = cluster.ClusterId,
            SiteId = cluster.SiteId,
            Name = cluster.Name,
            LoadBalancingPolicy = cluster.LoadBalancingPolicy,
            Destinations = [.. cluster.Destinations.Select(destination => destination.ToModel())],
        };
    }

    public static DestinationModel ToModel(this DestinationEntity destination)
    {
        return new DestinationModel
        {
            DestinationId = destination.DestinationId,
            Address = destination.Address,
            IsEnabled = destination.IsEnabled,
            Weight = destination.Weight,
        };
    }

    public static CertificateMetadataModel ToModel(this CertificateEntity certificate)
    {
        IReadOnlyList<CertificateChainElementModel> chain;

        // A JSON literal null yields an empty chain through the ?? fallback, and malformed JSON is
        // caught below, so bad chain metadata never stops the rest of the certificate from
        // mapping.
        try
        {
            chain = JsonSerializer.Deserialize<List<CertificateChainElementModel>>(certificate.ChainMetadataJson) ?? [];
        }
        catch (JsonException)
        {
            chain = [];
        }

        return new CertificateMetadataModel
        {
            CertificateId = certificate.CertificateId,
            CommonName = certificate.CommonName,
            SubjectAlternativeNames = certificate.SubjectAlternativeNames,
            SecretReference = certificate.SecretReference,
            ExpiresAt = certificate.ExpiresAt,
            CertificateGeneration = certificate.CertificateGeneration,
            Chain = chain,
            AcquisitionProvider = certificate.AcquisitionProvider,
            AcquisitionDirectoryUrl = certificate.AcquisitionDirectoryUrl,
            AcquisitionEmail = certificate.AcquisitionEmail,
        };
    }

    public static WorkerStateModel ToModel(this WorkerEntity worker)
    {
        return new WorkerStateModel
        {
            WorkerId = worker.WorkerId,
            WorkerName = worker.WorkerName,
            RegionId = worker.RegionId,
            RegionCode = worker.Region?.Code ?? string.Empty,
            Pool = worker.Pool,
            Roles = worker.Roles,
            Status = worker.Status,
            LastSeenAt = worker.LastSeenAt,
            AppliedConfigGeneration = worker.AppliedConfigGeneration,
            AppliedCertificateGeneration = worker.AppliedCertificateGeneration,
            LastError = worker.LastError,
            Connected = worker.Status.IsConnected(),
            DecommissionedAt = worker.DecommissionedAt,
        };
    }
}
