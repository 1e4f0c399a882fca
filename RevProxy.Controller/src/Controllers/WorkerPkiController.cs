/*
 * Serves two worker endpoints: an anonymous download of the issuing CA chain and an
 * mTLS-authenticated certificate renewal. Renewal validates the CSR and resolves the worker from
 * its certificate claim. It then has the CA sign the CSR with the worker's stored name as common
 * name. Finally it records the new certificate, marks earlier ones superseded and adds an audit
 * event, all committed by one SaveChangesAsync call. The CA service is used by both actions, and
 * the database context only by renewal.
 */
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using RevProxy.Controller.Data;
using RevProxy.Controller.Observability;
using RevProxy.Controller.Security;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>Worker-facing public endpoints: CA chain discovery and mTLS certificate renewal.</summary>
[ApiController]
[Route("worker")]
public sealed class WorkerPkiController : ControllerBase
{
    private readonly RevProxyDbContext dbContext;
    private readonly CertificateAuthorityService certificateAuthority;

    public WorkerPkiController(RevProxyDbContext dbContext, CertificateAuthorityService certificateAuthority)
    {
        this.dbContext = dbContext;
        this.certificateAuthority = certificateAuthority;
    }

    /// <summary>
    /// Anonymous read of the issuing CA chain PEM.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("ca-chain")]
    public async Task<IActionResult> GetCaChain(CancellationToken cancellationToken)
    {
        // Initialization is attempted on demand but can still leave the CA unusable. The flag is
        // therefore checked afterwards, and 503 is returned while no chain can be served.
        await this.certificateAuthority.EnsureInitializedAsync(cancellationToken);
        if (!this.certificateAuthority.IsInitialized)
        {
            return this.Problem("Certificate authority is not yet initialised.", statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        return this.Content(this.certificateAuthority.IssuingChainPem, "application/x-pem-file");
    }

    /// <summary>
    /// Authenticated worker renewal flow: always mints and stores a fresh worker cert, even when
    /// the presented one is still valid — clean fingerprint rotation, and a key compromise cannot
    /// be "renewed" with the same cert.
    /// </summary>
    [Authorize(AuthenticationSchemes = CertificateAuthenticationDefaults.AuthenticationScheme, Policy = "RevProxy.Worker")]
    [HttpPost("renew-certificate")]
    public async Task<ActionResult<WorkerRenewCertificateResponseModel>> RenewCertificate(
        WorkerRenewCertificateRequestModel model,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(model.CertificateSigningRequestPem))
        {
            return this.Problem("Certificate signing request is required.", statusCode: StatusCodes.Status400BadRequest);
        }

        // The workerId claim must parse as a Guid. A missing or malformed claim is answered with
        // 401 even though the certificate itself already passed the worker policy.
        if (this.User is null || !Guid.TryParse(
            this.User.FindFirst("revproxy:workerId")?.Value,
            out var workerId))
        {
            return this.Problem("Worker identity claim missing.", statusCode: StatusCodes.Status401Unauthorized);
        }

        // A certificate whose worker row no longer exists gets 404. Otherwise the common name and
        // organization come from the stored worker rather than from anything in the request.
        WorkerEntity? worker = await this.dbContext.Workers.FirstOrDefaultAsync(w => w.WorkerId == workerId, cancellationToken);
        if (worker is null)
        {
            return this.NotFound();
        }

        SignCsrResult signed = await this.certificateAuthority.SignCsrAsync(
            model.CertificateSigningRequestPem,
            new CommonName<string>(worker.WorkerName),
            null,
            cancellationToken);
        if (!signed.IsSuccess)
        {
            return this.Problem($"CSR rejected: {signed.Error}", statusCode: StatusCodes.Status400BadRequest);
        }

        using System.Security.Cryptography.X509Certificates.X509Certificate2 leafCertificate =
            CertHelpers.LoadPemCertificateOnly(signed.LeafPem);

        // The leaf is parsed only to take its SHA-256 thumbprint and serial number for this row.
        // The using declaration above releases the certificate object when the method returns.
        var newCertificate = new WorkerCertificateEntity
        {
            WorkerId = workerId,
            OrganizationId = worker.OrganizationId,
            Thumbprint = CertHelpers.ThumbprintSha256(leafCertificate),
            SerialNumber = leafCertificate.SerialNumber,
            LeafCertificatePem = signed.LeafPem,
            IssuedAt = DateTimeOffset.UtcNow,
            NotAfter = signed.NotAfter,
        };

        this.dbContext.WorkerCertificates.Add(newCertificate);

        // Mark the worker's prior non-superseded certs as superseded by the new one
        foreach (WorkerCertificateEntity old in await this.dbContext.WorkerCertificates.Where(cert =>
            cert.WorkerId == workerId &&
            cert.WorkerCertificateId != newCertificate.WorkerCertificateId &&
            cert.SupersededByCertificateId == null
        ).ToListAsync(cancellationToken))
        {
            // The query reads persisted rows, so the just-added certificate is not among the
            // results. Every earlier certificate of this worker that had no successor now points
            // at the new one.
            old.SupersededByCertificateId = newCertificate.WorkerCertificateId;
        }

        // Actor is, for example, "worker:" followed by the 36-character hyphenated Guid. Like the
        // certificate changes, the event is only written by the save below.
        this.dbContext.AuditEvents.Add(new AuditEventEntity
        {
            Actor = string.Concat("worker:", workerId.ToString("D")),
            Operation = "renew-certificate",
            ResourceType = "worker-certificate",
            ResourceId = newCertificate.WorkerCertificateId.ToString(),
        });

        // One save commits the new certificate, the superseded marks and the audit event together.
        // If it throws, the counter is not incremented and no certificate is returned to the
        // worker.
        await this.dbContext.SaveChangesAsync(cancellationToken);
        ControllerTelemetry.WorkerCertificateRenewedCounter.Add(1);

        return this.Ok(new WorkerRenewCertificateResponseModel
        {
            WorkerId = workerId,
            LeafCertificatePem = signed.LeafPem,
            ChainPem = signed.ChainPem,
            NotAfter = signed.NotAfter,
        });
    }
}
