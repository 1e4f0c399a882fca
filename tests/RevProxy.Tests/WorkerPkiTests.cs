/*
 * Covers the worker PKI end to end through an in-memory controller: serving the CA chain,
 * admitting workers by client certificate, renewal, listing and decommissioning workers, and the
 * revocation cache. Most tests issue a certificate, call a worker endpoint with it, and assert on
 * the status code and on the rows left in the database. A second class builds small root and leaf
 * certificates in memory and feeds them to CertificateBundleParser, checking parsed fields and
 * each error message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RevProxy.Controller;
using RevProxy.Controller.Data;
using RevProxy.Controller.Security;
using RevProxy.Controller.Services;
using RevProxy.Models;

namespace RevProxy.Tests;

public sealed class WorkerPkiTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh factory, and xUnit disposes
    /// it through Dispose.
    /// </summary>
    private readonly ControllerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Every worker from this helper is named edge-1, which the renewal test expects as the renewed
    /// leaf's subject.
    /// </summary>
    private async Task<WorkerEntity> WorkerAsync(Guid? organizationId = null)
    {
        var region = await _factory.RegionAsync();
        return await _factory.WorkerAsync(region.RegionId, "edge-1", organizationId);
    }

    // An empty access-log batch is the cheapest call behind the RevProxy.Worker policy.
    private async Task<HttpStatusCode> CallAsWorkerAsync(X509Certificate2? certificate) =>
        (await _factory.CreateWorkerClient(certificate).PostAsJsonAsync("/worker/access-log/batch", new AccessLogBatchModel())).StatusCode;

    [Fact]
    public async Task Ca_chain_is_served_anonymously_and_survives_a_restart()
    {
        // An empty client options object sends no certificate, so this shows the chain needs no
        // authentication.
        var chain = await _factory.CreateClient(new()).GetStringAsync("/worker/ca-chain");

        var caCertificate = X509Certificate2.CreateFromPem(chain);
        Assert.Equal("CN=RevProxy Worker CA", caCertificate.Subject);
        // The second factory reads the first one's CA directory, so equal PEM shows that the CA is
        // loaded from disk rather than generated again.
        using var restarted = new ControllerFactory();
        restarted.Settings["WorkerPki:CertificateAuthority:Directory"] = Path.Combine(_factory.Directory, "worker-ca");
        Assert.Equal(chain, await restarted.CreateClient(new()).GetStringAsync("/worker/ca-chain"));
    }

    [Fact]
    public async Task Only_recorded_unrevoked_certificates_of_the_worker_ca_pass_mtls()
    {
        var worker = await WorkerAsync();
        var certificate = await _factory.IssueAsync(worker);
        using var key = ECDsa.Create();
        // Signed by the real CA for the same name but never recorded, so only the
        // recorded-certificate lookup can refuse it.
        var signed = await _factory.Services.GetRequiredService<CertificateAuthorityService>()
            .SignCsrAsync(WorkerCertificates.CreateCsr(key), new CommonName<string>("edge-1"), null, default);
        using var foreignKey = ECDsa.Create();
        using var foreign = new CertificateRequest("CN=edge-1", foreignKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Recorded for the worker, so only the chain check can refuse it.
        await _factory.RecordAsync(worker, foreign);

        // Four cases: a recorded CA leaf passes, and a missing, foreign or unrecorded certificate
        // is each refused with 403.
        Assert.Equal(HttpStatusCode.Accepted, await CallAsWorkerAsync(certificate));
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(null));
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(foreign));
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(X509Certificate2.CreateFromPem(signed.LeafPem)));

        // Revoking by SHA-256 thumbprint turns a certificate that passed a moment ago into a 403.
        await _factory.Services.GetRequiredService<IWorkerCertificateRevocationCache>()
            .RevokeAsync(CertHelpers.ThumbprintSha256(certificate), worker.WorkerId, "test", "compromised", default);
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(certificate));
    }

    [Fact]
    public async Task Renewal_issues_a_leaf_for_the_stored_name_and_retires_the_old_certificate_on_first_use()
    {
        // A named organization lets the test check that the renewed row keeps the worker's
        // organization.
        var organizationId = await _factory.OrganizationAsync("Acme");
        var worker = await WorkerAsync(organizationId);
        var oldCertificate = await _factory.IssueAsync(worker);
        using var key = ECDsa.Create();

        var response = await _factory.CreateWorkerClient(oldCertificate).PostAsJsonAsync("/worker/renew-certificate",
            new WorkerRenewCertificateRequestModel { CertificateSigningRequestPem = WorkerCertificates.CreateCsr(key) });
        var renewed = await response.Content.ReadFromJsonAsync<WorkerRenewCertificateResponseModel>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var newCertificate = X509Certificate2.CreateFromPem(renewed!.LeafCertificatePem);
        // The CSR asked for CN=chosen-by-worker, so this subject shows the name comes from the
        // stored worker.
        Assert.Equal("CN=edge-1", newCertificate.Subject);
        Assert.Equal(_factory.Services.GetRequiredService<CertificateAuthorityService>().IssuingChainPem, renewed.ChainPem);
        Assert.Equal(new DateTimeOffset(newCertificate.NotAfter.ToUniversalTime()), renewed.NotAfter);
        // Sorted by IssuedAt, rows[0] is the old certificate and rows[1] the renewal; the old row
        // must point at the new one.
        var rows = (await _factory.WithDbAsync(db => db.WorkerCertificates.ToListAsync())).OrderBy(c => c.IssuedAt).ToList();
        Assert.Equal(rows[1].WorkerCertificateId, rows[0].SupersededByCertificateId);
        Assert.Equal(organizationId, rows[1].OrganizationId);
        Assert.Equal(1, await _factory.WithDbAsync(db => db.AuditEvents.CountAsync(a => a.Operation == "renew-certificate")));

        // Order matters: the old certificate still passes until the new one is first used, and
        // then it is refused.
        Assert.Equal(HttpStatusCode.Accepted, await CallAsWorkerAsync(oldCertificate));
        Assert.Equal(HttpStatusCode.Accepted, await CallAsWorkerAsync(newCertificate));
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(oldCertificate));
    }

    [Fact]
    public async Task Renewal_refuses_an_empty_or_garbage_csr()
    {
        var certificate = await _factory.IssueAsync(await WorkerAsync());
        var client = _factory.CreateWorkerClient(certificate);

        // The default request model carries no CSR at all.
        var empty = await client.PostAsJsonAsync("/worker/renew-certificate", new WorkerRenewCertificateRequestModel());
        // A well-formed PEM envelope whose body is not a valid signing request, so the failure
        // must come from parsing.
        var garbage = await client.PostAsJsonAsync("/worker/renew-certificate",
            new WorkerRenewCertificateRequestModel { CertificateSigningRequestPem = "-----BEGIN CERTIFICATE REQUEST-----\nAAAA\n-----END CERTIFICATE REQUEST-----" });

        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, garbage.StatusCode);
        Assert.Contains("CSR rejected", await garbage.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Workers_list_filters_and_pages()
    {
        // Four workers over two regions: b is in pool edge, d is decommissioned and a is marked
        // Degraded.
        var eu = await _factory.RegionAsync("eu-1");
        var us = await _factory.RegionAsync("us-1");
        var a = await _factory.WorkerAsync(eu.RegionId, "a");
        await _factory.WorkerAsync(eu.RegionId, "b", pool: "edge");
        await _factory.WorkerAsync(us.RegionId, "c");
        var retired = await _factory.WorkerAsync(us.RegionId, "d");
        // The callback changes tracked entities without calling SaveChanges; the zero only fills
        // the required result.
        await _factory.WithDbAsync(async db =>
        {
            (await db.Workers.SingleAsync(w => w.WorkerId == retired.WorkerId)).DecommissionedAt = DateTimeOffset.UtcNow;
            (await db.Workers.SingleAsync(w => w.WorkerId == a.WorkerId)).Status = WorkerStatusModel.Degraded;
            return 0;
        });
        var viewer = _factory.CreateClientAs("revproxy.viewer");

        // Returns just the names from one page of the worker list for the given query string.
        async Task<string[]> Names(string query) =>
            (await viewer.GetFromJsonAsync<PagedResultModel<WorkerStateModel>>("/api/workers" + query))!.Items.Select(w => w.WorkerName).ToArray();

        // Decommissioned workers are left out by default; Order() is used because the test does
        // not rely on list order.
        Assert.Equal(["a", "b", "c"], (await Names("")).Order());
        Assert.Contains("d", await Names("?includeDecommissioned=true"));
        Assert.Equal(["a", "b"], (await Names($"?regionId={eu.RegionId}")).Order());
        Assert.Equal(["b"], await Names("?pool=edge"));
        Assert.Equal(["a"], await Names($"?status={(int)WorkerStatusModel.Degraded}"));
        // Total counts all three matching workers, while Items holds only the single one after
        // skipping one.
        var page = await viewer.GetFromJsonAsync<PagedResultModel<WorkerStateModel>>("/api/workers?skip=1&take=1");
        Assert.Equal((3, 1, 1, 1), (page!.Total, page.Skip, page.Take, page.Items.Count));
        Assert.Equal("a", (await viewer.GetFromJsonAsync<WorkerStateModel>($"/api/workers/{a.WorkerId}"))!.WorkerName);
        // An id that matches no worker yields 404, not an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await viewer.GetAsync($"/api/workers/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Decommissioning_revokes_every_certificate_at_once()
    {
        var worker = await WorkerAsync();
        var first = await _factory.IssueAsync(worker);
        var second = await _factory.IssueAsync(worker);
        // The second certificate is shown to work first, so the later 403 comes from
        // decommissioning.
        Assert.Equal(HttpStatusCode.Accepted, await CallAsWorkerAsync(second));

        // Deleting a worker as admin decommissions it rather than removing the row.
        var response = await _factory.CreateClientAs("revproxy.admin").DeleteAsync($"/api/workers/{worker.WorkerId}");

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(first));
        Assert.Equal(HttpStatusCode.Forbidden, await CallAsWorkerAsync(second));
        // One revocation row per certificate, so two certificates give a count of 2.
        Assert.Equal(2, await _factory.WithDbAsync(db => db.RevokedWorkerCertificates.CountAsync(r => r.WorkerId == worker.WorkerId)));
        // The worker row is kept, with DecommissionedAt now set.
        Assert.NotNull(await _factory.WithDbAsync(db => db.Workers.Where(w => w.WorkerId == worker.WorkerId).Select(w => w.DecommissionedAt).SingleAsync()));
        Assert.Equal(1, await _factory.WithDbAsync(db => db.AuditEvents.CountAsync(a => a.Operation == "decommission")));
    }

    [Fact]
    public async Task Revocation_cache_ignores_case_and_stores_a_thumbprint_once()
    {
        var cache = _factory.Services.GetRequiredService<IWorkerCertificateRevocationCache>();

        // The same thumbprint is revoked twice with different reasons, and no worker id is given.
        await cache.RevokeAsync("ABCDEF", null, "test", "first", default);
        await cache.RevokeAsync("ABCDEF", null, "test", "again", default);

        // A lower-case lookup matches the upper-case entry, while a thumbprint differing in one
        // character does not.
        Assert.True(cache.IsRevoked("abcdef"));
        Assert.False(cache.IsRevoked("abcde0"));
        // The repeated revoke stored no second row.
        Assert.Equal(1, await _factory.WithDbAsync(db => db.RevokedWorkerCertificates.CountAsync()));
    }
}

/// <summary>
/// Builds certificates in memory and checks both the parsed bundle fields and each error message
/// CertificateBundleParser returns.
/// </summary>
public sealed class CertificateBundleParserTests
{
    /// <summary>
    /// Self-signed and valid for 60 days when issuer is null; otherwise signed with issuerKey for
    /// 30 days with a random 8-byte serial. The caller owns the returned key.
    /// </summary>
    private static (X509Certificate2 Certificate, ECDsa Key) Issue(string subject, X509Certificate2? issuer, ECDsa? issuerKey, bool authority, params string[] dnsNames)
    {
        var key = ECDsa.Create();
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        // Marks the certificate as CA or not, with no path length limit and the extension flagged
        // critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        // The subject alternative name extension is added only when names are given.
        if (dnsNames.Length > 0)
        {
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in dnsNames)
            {
                names.AddDnsName(name);
            }

            request.CertificateExtensions.Add(names.Build());
        }

        // Backdating by a day means the certificate is already valid when it is checked at once.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var certificate = issuer is null
            ? request.CreateSelfSigned(notBefore, DateTimeOffset.UtcNow.AddDays(60))
            : request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(issuerKey!), notBefore, DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
        return (certificate, key);
    }

    [Fact]
    public void Parses_a_leaf_with_its_key_and_chain_and_names_each_fault()
    {
        var (root, rootKey) = Issue("CN=Test Root", null, null, true);
        var (leaf, leafKey) = Issue("CN=shop.example.com", root, rootKey, false, "shop.example.com", "www.example.com");
        var (other, _) = Issue("CN=Other Root", null, null, true);
        var leafPem = leaf.ExportCertificatePem();
        var keyPem = leafKey.ExportPkcs8PrivateKeyPem();

        // The chain argument holds only the root that signed the leaf.
        var parsed = CertificateBundleParser.ParseAndValidate(leafPem, root.ExportCertificatePem(), keyPem);

        Assert.True(parsed.IsValid);
        Assert.Equal("shop.example.com", parsed.Bundle!.CommonName);
        Assert.Equal(["shop.example.com", "www.example.com"], parsed.Bundle.SubjectAlternativeNames);
        Assert.Equal(new DateTimeOffset(leaf.NotAfter.ToUniversalTime()), parsed.Bundle.NotAfter);
        // Assert.Single fails unless the parsed chain holds exactly the supplied root.
        Assert.Equal("CN=Test Root", Assert.Single(parsed.Bundle.Chain).Subject);

        // The root's key does not belong to the leaf, so the key-match check fails.
        Assert.Equal("Private key does not match the leaf certificate.",
            CertificateBundleParser.ParseAndValidate(leafPem, "", rootKey.ExportPkcs8PrivateKeyPem()).Error);
        // An unrelated root cannot link the leaf to a trusted anchor.
        Assert.Equal("Supplied chain does not extend the leaf certificate to a complete path.",
            CertificateBundleParser.ParseAndValidate(leafPem, other.ExportCertificatePem(), keyPem).Error);
        Assert.Equal("Leaf certificate PEM is required.", CertificateBundleParser.ParseAndValidate("", "", keyPem).Error);
        // A key that is only whitespace counts as missing.
        Assert.Equal("Private key PEM is required.", CertificateBundleParser.ParseAndValidate(leafPem, "", " ").Error);
    }
}
