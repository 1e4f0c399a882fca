/*
 * Handles listing, adding and removing the upstream CA certificates of one site through the
 * database context and helpers inherited from the base class. Create and Delete follow the same
 * order. They load the site, pass its ConfigGeneration to CheckGeneration and return any non-null
 * result, then change the CA set, bump the generation, call AddAudit and EnqueueSiteChanged, and
 * save once. SetSiteETag runs only after SaveChangesAsync returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Services;
using RevProxy.Models;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Manages a site's upstream-CA certificates (X.509/PEM roots or CAs).
/// Each CA is an <see cref="UpstreamCaModel"/>.
/// </summary>
[ApiController]
[Authorize(Policy = "RevProxy.Operator")]
[Route("api/sites/{siteId:guid}/upstream-cas")]
public sealed class UpstreamCasController : SiteResourceControllerBase
{
    public UpstreamCasController(RevProxyDbContext dbContext, INotificationPublisher notificationPublisher)
        : base(dbContext, notificationPublisher)
    {
    }

    /// <summary>
    /// Lists the site's upstream-CA certificates (soonest expiry first).
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<UpstreamCaModel>>> List(Guid siteId, CancellationToken cancellationToken)
    {
        // The existence check is separate, so an unknown site gives 404 rather than an empty list.
        var siteExists = await DbContext.Sites.AnyAsync(s => s.SiteId == siteId, cancellationToken);
        if (!siteExists)
        {
            return NotFound();
        }

        var cas = await DbContext.UpstreamCertificateAuthorities
            .Where(ca => ca.SiteId == siteId)
            .ToListAsync(cancellationToken);

        // Sorting by NotAfter happens in memory after the query, so the earliest-expiring CA comes
        // first.
        return Ok(cas.OrderBy(ca => ca.NotAfter).Select(ca => ca.ToModel()).ToArray());
    }

    /// <summary>
    /// Adds an upstream CA. The PEM may contain multiple concatenated certificates; the last one is the
    /// "primary" CA (the trust anchor). Returns 409 if the primary thumbprint is already on the site.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<UpstreamCaModel>> Create(
        Guid siteId,
        CreateUpstreamCaModel model,
        CancellationToken cancellationToken)
    {
        var site = await DbContext.Sites.FirstOrDefaultAsync(s => s.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        // A non-null result from CheckGeneration is returned unchanged before the PEM is looked
        // at, so a stale request is refused even when its body is invalid.
        var generationCheck = CheckGeneration(site.ConfigGeneration);
        if (generationCheck is not null)
        {
            return generationCheck;
        }

        if (string.IsNullOrWhiteSpace(model.Pem))
        {
            return Problem("Pem is required.", statusCode: StatusCodes.Status400BadRequest);
        }

        System.Security.Cryptography.X509Certificates.X509Certificate2Collection certs;
        try
        {
            // Only the three exception types in the filter below become a 400 carrying the
            // parser's message; any other exception propagates.
            certs = CertHelpers.ImportPemChain(model.Pem);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException or FormatException)
        {
            return Problem($"Could not parse PEM as one or more X.509 certificates: {ex.Message}", statusCode: StatusCodes.Status400BadRequest);
        }

        // Parsing can succeed yet yield no certificates, which is rejected separately.
        if (certs.Count == 0)
        {
            return Problem("PEM did not contain any X.509 certificates.", statusCode: StatusCodes.Status400BadRequest);
        }

        // The last certificate in the chain is the primary, e.g. index 2 of three. Its subject,
        // thumbprint and validity are what get stored and compared.
        using var primary = certs[^1];
        string thumbprint = CertHelpers.ThumbprintSha256(primary);

        // Only expiry is checked, after converting to UTC; a certificate whose NotBefore is still
        // ahead is accepted.
        if (primary.NotAfter.ToUniversalTime() < DateTime.UtcNow)
        {
            return Problem($"Certificate '{primary.Subject}' (thumbprint {thumbprint}) is expired (NotAfter {primary.NotAfter:u}).", statusCode: StatusCodes.Status400BadRequest);
        }

        // Reject a thumbprint conflict (same trust anchor already registered for this site).
        var existing = await DbContext.UpstreamCertificateAuthorities
            .FirstOrDefaultAsync(ca => ca.SiteId == siteId && ca.ThumbprintSha256 == thumbprint, cancellationToken);
        // The existing record is returned with the 409 so the caller sees which entry holds the
        // thumbprint. The check is per site, so the same CA can be registered on several sites.
        if (existing is not null)
        {
            return Conflict(existing.ToModel());
        }

        // The whole trimmed PEM, intermediates included, is stored, while the metadata fields
        // describe only the primary certificate.
        var entity = new UpstreamCaEntity
        {
            SiteId = siteId,
            Pem = model.Pem.Trim(),
            Subject = primary.Subject,
            ThumbprintSha256 = thumbprint,
            NotBefore = primary.NotBefore.ToUniversalTime(),
            NotAfter = primary.NotAfter.ToUniversalTime()
        };
        DbContext.UpstreamCertificateAuthorities.Add(entity);

        site.ConfigGeneration++;
        AddAudit("create", "upstream-ca", entity.UpstreamCaId);
        EnqueueSiteChanged(site);
        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);

        // The Location points at the List route because there is no single-item GET.
        return CreatedAtAction(nameof(List), new { siteId }, entity.ToModel());
    }

    [HttpDelete("{upstreamCaId:guid}")]
    public async Task<IActionResult> Delete(Guid siteId, Guid upstreamCaId, CancellationToken cancellationToken)
    {
        var site = await DbContext.Sites.FirstOrDefaultAsync(s => s.SiteId == siteId, cancellationToken);
        if (site is null)
        {
            return NotFound();
        }

        var generationCheck = CheckGeneration(site.ConfigGeneration);
        if (generationCheck is not null)
        {
            return generationCheck;
        }

        // Matching on both siteId and upstreamCaId means the ID of another site's CA yields 404
        // here.
        var ca = await DbContext.UpstreamCertificateAuthorities
            .FirstOrDefaultAsync(ca => ca.SiteId == siteId && ca.UpstreamCaId == upstreamCaId, cancellationToken);
        if (ca is null)
        {
            return NotFound();
        }

        DbContext.UpstreamCertificateAuthorities.Remove(ca);

        site.ConfigGeneration++;
        AddAudit("delete", "upstream-ca", upstreamCaId);
        EnqueueSiteChanged(site);
        await DbContext.SaveChangesAsync(cancellationToken);
        SetSiteETag(site);
        return NoContent();
    }
}
