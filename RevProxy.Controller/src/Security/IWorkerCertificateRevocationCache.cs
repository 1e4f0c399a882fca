/*
 * Checks and records revoked worker certificates by thumbprint.
 */
namespace RevProxy.Controller.Security;

public interface IWorkerCertificateRevocationCache
{
    bool IsRevoked(string thumbprint);

    Task RevokeAsync(string thumbprint, Guid? workerId, string actor, string reason, CancellationToken cancellationToken);
}
