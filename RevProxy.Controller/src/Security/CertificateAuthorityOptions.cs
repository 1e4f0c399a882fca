namespace RevProxy.Controller.Security;

public sealed class CertificateAuthorityOptions
{
    public const string SectionName = "WorkerPki:CertificateAuthority";

    /// <summary>
    /// Holds ca.crt.pem and ca.key.pem; a relative path is under the content root.
    /// </summary>
    public string Directory { get; init; } = "worker-ca";

    public string CommonName { get; init; } = "RevProxy Worker CA";

    public TimeSpan CaValidity { get; init; } = TimeSpan.FromDays(3650);

    public TimeSpan LeafValidity { get; init; } = TimeSpan.FromDays(30);

    public TimeSpan RevocationCacheRefresh { get; init; } = TimeSpan.FromMinutes(1);
}
