/*
 * Static checks on site and cluster entities: whether a proposed host name is already used by
 * another site, and whether a cluster has an enabled destination or is referenced by an enabled
 * route.
 */
using RevProxy.Controller.Data;

namespace RevProxy.Controller.Services;

public static class SiteValidator
{
    public static string FindDuplicateHostName(
        IEnumerable<string> proposedHosts,
        IEnumerable<SiteEntity> otherSites)
    {
        // Comparison ignores case, so a proposed "Example.com" matches an existing "example.com";
        // the first match in proposed order is returned, or null if there is none.
        var existing = otherSites
            .SelectMany(site => site.HostNames)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var host in proposedHosts)
        {
            if (existing.Contains(host))
                return host;
        }

        return null;
    }

    public static bool ClusterHasEnabledDestination(ClusterEntity cluster)
        => cluster.Destinations.Any(destination => destination.IsEnabled);

    /// <summary>
    /// Disabled routes are skipped, so a cluster referenced only by disabled routes gives false.
    /// </summary>
    public static bool ClusterIsRequiredByEnabledRoute(SiteEntity site, Guid clusterId)
        => site.Routes.Any(route => route.IsEnabled && route.ClusterId == clusterId);
}
