/*
 * Authenticates worker client certificates. ValidateAsync makes sure the worker CA is initialised
 * and rejects thumbprints found in the revocation cache. It then checks the chain against the CA's
 * issuing certificates through BuildChain, and requires matching worker-certificate and worker
 * rows from a freshly scoped database context. On success it sets a principal with worker identity
 * claims, then calls RevokePredecessorsAsync to revoke certificates this one superseded. Each
 * rejection, and any unexpected exception, ends in context.Fail.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RevProxy.Controller.Data;
using RevProxy.Models;

namespace RevProxy.Controller.Security;

/// <summary>
/// Validates a presented client certificate against the worker CA chain plus the
/// active/non-revoked certificate state in the controller database. Per request,
/// re-runs the chain builder rather than caching the principal.
/// </summary>
public sealed class WorkerCertificateValidator
{
    private readonly CertificateAuthorityService certificateAuthority;
    /// <summary>
    /// Read before chain building and written by RevokePredecessorsAsync; BuildChain does no
    /// revocation checking.
    /// </summary>
    private readonly IWorkerCertificateRevocationCache revocationCache;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<WorkerCertificateValidator> logger;

    public WorkerCertificateValidator(
        CertificateAuthorityService certificateAuthority,
        IWorkerCertificateRevocationCache revocationCache,
        IServiceScopeFactory scopeFactory,
        ILogger<WorkerCertificateValidator> logger)
    {
        this.certificateAuthority = certificateAuthority;
        this.revocationCache = revocationCache;
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    public async Task ValidateAsync(CertificateValidatedContext context)
    {
        try
        {
            await certificateAuthority.EnsureInitializedAsync(context.HttpContext.RequestAborted);

            // Initialisation can complete without the CA being usable, so the flag is rechecked
            // and the request fails instead of building a chain.
            if (!certificateAuthority.IsInitialized)
            {
                context.Fail("Certificate authority is not initialised.");
                return;
            }

            var leaf = context.ClientCertificate;
            // This thumbprint keys both the revocation cache and the WorkerCertificates lookup.
            var thumbprint = CertHelpers.ThumbprintSha256(leaf);

            if (revocationCache.IsRevoked(thumbprint))
            {
                logger.LogWarning("Rejecting worker client cert {Thumbprint}: revoked.", thumbprint);
                context.Fail("Worker certificate has been revoked.");
                return;
            }

            // The connection's certificate is passed separately; BuildChain adds it as an extra
            // intermediate only when it is a different object from the leaf.
            var chainResult = BuildChain(leaf, context.HttpContext.Connection.ClientCertificate);
            if (!chainResult.Trusted)
            {
                logger.LogWarning(
                    "Rejecting worker client cert {Thumbprint}: {Error}.",
                    thumbprint,
                    chainResult.Error);
                context.Fail(chainResult.Error ?? "Certificate chain validation failed.");
                return;
            }

            // The scope and context live until the method returns, so RevokePredecessorsAsync
            // below uses the same context.
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<RevProxyDbContext>();

            var workerCertificate = await dbContext.WorkerCertificates
                .AsNoTracking()
                .FirstOrDefaultAsync(cert => cert.Thumbprint == thumbprint, context.HttpContext.RequestAborted);

            // A certificate the CA issued is still rejected unless a database row records it.
            if (workerCertificate is null)
            {
                logger.LogWarning("Rejecting worker client cert {Thumbprint}: no matching worker record.", thumbprint);
                context.Fail("Unknown worker certificate.");
                return;
            }

            var worker = await dbContext.Workers
                .AsNoTracking()
                .FirstOrDefaultAsync(w => w.WorkerId == workerCertificate.WorkerId, context.HttpContext.RequestAborted);

            if (worker is null)
            {
                context.Fail("Worker record missing for presented certificate.");
                return;
            }

            // Guids use the hyphenated "D" format; org_id has no revproxy: prefix.
            var claims = new List<Claim>
            {
                new("revproxy:workerId", worker.WorkerId.ToString("D")),
                new("revproxy:regionId", worker.RegionId.ToString("D")),
                new("revproxy:pool", worker.Pool),
                new("revproxy:thumbprint", thumbprint),
                new(ClaimTypes.Name, worker.WorkerName),
                new("org_id", worker.OrganizationId.ToString("D"))
            };

            // Name maps to ClaimTypes.Name, so Identity.Name yields the worker name; no role
            // claims are added.
            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(
                claims,
                context.Scheme.Name,
                ClaimTypes.Name,
                ClaimTypes.Role));
            context.Success();

            // Successful authentication proves possession of THIS cert, so any
            // predecessor cert it superseded is revoked. Best-effort — failures are
            // logged and never fail authentication.
            await RevokePredecessorsAsync(dbContext, workerCertificate.WorkerCertificateId, worker.WorkerId, context.HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            // Also catches cancellation from RequestAborted, so an aborted request, a database
            // error or a chain exception all fail with this generic message.
            logger.LogCritical(ex, "Unexpected error validating worker client cert; failing closed.");
            context.Fail("Certificate validation failed.");
        }
    }

    /// <summary>
    /// Example: cert A is renewed into cert B, and A's row records B's id as
    /// SupersededByCertificateId. The first successful login with B revokes A, and later logins
    /// find A already revoked and skip it. Rows of other workers are excluded by the WorkerId
    /// filter.
    /// </summary>
    private async Task RevokePredecessorsAsync(
        RevProxyDbContext dbContext,
        Guid currentCertificateId,
        Guid workerId,
        CancellationToken cancellationToken)
    {
        try
        {
            var predecessorThumbprints = await dbContext.WorkerCertificates
                .AsNoTracking()
                .Where(cert => cert.SupersededByCertificateId == currentCertificateId && cert.WorkerId == workerId)
                .Select(cert => cert.Thumbprint)
                .ToListAsync(cancellationToken);

            foreach (var predecessorThumbprint in predecessorThumbprints)
            {
                if (revocationCache.IsRevoked(predecessorThumbprint))
                {
                    continue;
                }

                await revocationCache.RevokeAsync(
                    predecessorThumbprint,
                    workerId,
                    "self:superseded",
                    "Superseded by renewed certificate",
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Not rethrown; since the query runs on every successful login, a later login retries
            // any predecessor left unrevoked.
            logger.LogWarning(ex,
                "Failed to self-revoke predecessor cert(s) for worker {WorkerId}.", workerId);
        }
    }

    /// <summary>
    /// Returns (true, null) when trusted, otherwise false with a message from the first chain
    /// status that hits a rejected flag.
    /// </summary>
    private (bool Trusted, string? Error) BuildChain(X509Certificate2 leaf, X509Certificate2? connectionCert)
    {
        using var chain = new X509Chain();
        // Revocation is handled by the cache in ValidateAsync, not by online checks.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        // Only the CA's issuing certificates act as trust anchors; machine and user root stores
        // are ignored.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;

        foreach (var issuingCert in certificateAuthority.IssuingChainCerts)
        {
            chain.ChainPolicy.CustomTrustStore.Add(issuingCert);
        }

        if (connectionCert is not null && !ReferenceEquals(connectionCert, leaf))
        {
            chain.ChainPolicy.ExtraStore.Add(connectionCert);
        }

        var built = chain.Build(leaf);

        // Status is a flag set, so one element can carry several problems and all are printed; an
        // expired leaf, for example, yields "Chain rejected: NotTimeValid (...)".
        foreach (var status in chain.ChainStatus)
        {
            if ((status.Status & (
                    X509ChainStatusFlags.NotTimeValid |
                    X509ChainStatusFlags.NotTimeNested |
                    X509ChainStatusFlags.NotSignatureValid |
                    X509ChainStatusFlags.Cyclic |
                    X509ChainStatusFlags.InvalidExtension |
                    X509ChainStatusFlags.InvalidPolicyConstraints |
                    X509ChainStatusFlags.InvalidBasicConstraints |
                    X509ChainStatusFlags.InvalidNameConstraints |
                    X509ChainStatusFlags.HasNotSupportedNameConstraint |
                    X509ChainStatusFlags.HasNotPermittedNameConstraint |
                    X509ChainStatusFlags.HasExcludedNameConstraint |
                    X509ChainStatusFlags.PartialChain |
                    X509ChainStatusFlags.UntrustedRoot |
                    X509ChainStatusFlags.NoIssuanceChainPolicy)) != 0)
            {
                return (false, $"Chain rejected: {status.Status} ({status.StatusInformation.Trim()})");
            }
        }

        // Reached when no listed flag matched; a failed build with some other status still returns
        // false here.
        return built ? (true, null) : (false, "Chain rejected: the chain does not end at the worker CA.");
    }
}
