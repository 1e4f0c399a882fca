/*
 * Extension methods on ControllerFactory that insert organizations, regions, workers and sites
 * through WithDbAsync. Each returns the new entity, or the new id, so tests can refer to the keys
 * the rows received. An unset organization id falls back to the platform organization.
 */
using RevProxy.Controller.Data;

namespace RevProxy.Tests;

/// <summary>
/// Rows the tests start from: no endpoint of this tree creates organizations, regions, sites or
/// workers.
/// </summary>
public static class Seed
{
    public static Task<Guid> OrganizationAsync(this ControllerFactory factory, string name) =>
        factory.WithDbAsync(db =>
        {
            var organization = new OrganizationEntity { Name = name };
            db.Organizations.Add(organization);
            return Task.FromResult(organization.OrganizationId);
        });

    public static Task<RegionEntity> RegionAsync(this ControllerFactory factory, string code = "eu-1") =>
        factory.WithDbAsync(db =>
        {
            // The code also serves as the display name.
            var region = new RegionEntity { Code = code, DisplayName = code };
            db.Regions.Add(region);
            return Task.FromResult(region);
        });

    public static Task<WorkerEntity> WorkerAsync(this ControllerFactory factory, Guid regionId, string name, Guid? organizationId = null, string pool = "default") =>
        factory.WithDbAsync(db =>
        {
            var worker = new WorkerEntity
            {
                WorkerName = name,
                RegionId = regionId,
                Pool = pool,
                OrganizationId = organizationId ?? RevProxyDbContext.PlatformOrganizationId,
            };
            db.Workers.Add(worker);
            return Task.FromResult(worker);
        });

    /// <summary>
    /// A site with one cluster that has one enabled destination.
    /// </summary>
    public static Task<SiteEntity> SiteAsync(this ControllerFactory factory, Guid? organizationId = null, string name = "shop") =>
        factory.WithDbAsync(db =>
        {
            // Every site gets the host shop.example.com whatever its name, so tests that seed two
            // sites get two with the same host.
            var site = new SiteEntity
            {
                DisplayName = name,
                OrganizationId = organizationId ?? RevProxyDbContext.PlatformOrganizationId,
                HostNames = ["shop.example.com"],
            };
            // Destination IsEnabled is left at its default. Tests read site.Clusters[0].ClusterId
            // from the returned entity to build routes.
            site.Clusters.Add(new ClusterEntity
            {
                Name = "backend",
                Destinations = [new DestinationEntity { Address = "http://10.0.0.5:8080/" }],
            });
            db.Sites.Add(site);
            return Task.FromResult(site);
        });
}
