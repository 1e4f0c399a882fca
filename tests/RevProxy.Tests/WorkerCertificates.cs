/*
 * Test helpers that issue worker leaves from the controller's CA service and store them as worker
 * certificate rows. They also build clients that present a chosen certificate. IssueAsync signs a
 * fresh CSR and passes the result to RecordAsync; RecordAsync can also store an arbitrary
 * certificate, so tests can record one that the CA never signed.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using RevProxy.Controller;
using RevProxy.Controller.Data;
using RevProxy.Controller.Security;

namespace RevProxy.Tests;

/// <summary>
/// Worker certificates from the controller's own CA, recorded as the join flow (not in this tree)
/// would record them, and clients that present one through the connection's TLS feature.
/// </summary>
public static class WorkerCertificates
{
    public static string CreateCsr(ECDsa key) =>
        new CertificateRequest("CN=chosen-by-worker", key, HashAlgorithmName.SHA256).CreateSigningRequestPem();

    public static async Task<X509Certificate2> IssueAsync(this ControllerFactory factory, WorkerEntity worker)
    {
        using var key = ECDsa.Create();
        var certificateAuthority = factory.Services.GetRequiredService<CertificateAuthorityService>();
        // The CSR subject never matches a worker name; the worker's stored name goes in as a
        // separate common name argument.
        var signed = await certificateAuthority.SignCsrAsync(CreateCsr(key), new CommonName<string>(worker.WorkerName), null, default);
        return await factory.RecordAsync(worker, X509Certificate2.CreateFromPem(signed.LeafPem));
    }

    public static async Task<X509Certificate2> RecordAsync(this ControllerFactory factory, WorkerEntity worker, X509Certificate2 certificate)
    {
        // The row is added without a SaveChanges call here; the later mTLS checks only pass
        // because WithDbAsync persists it.
        await factory.WithDbAsync(db =>
        {
            db.WorkerCertificates.Add(new WorkerCertificateEntity
            {
                WorkerId = worker.WorkerId,
                OrganizationId = worker.OrganizationId,
                Thumbprint = CertHelpers.ThumbprintSha256(certificate),
                SerialNumber = certificate.SerialNumber,
                LeafCertificatePem = certificate.ExportCertificatePem(),
                NotAfter = certificate.NotAfter.ToUniversalTime(),
            });
            // The callback has to yield a result, so a throwaway zero is returned.
            return Task.FromResult(0);
        });
        return certificate;
    }

    /// <summary>
    /// TestServer runs no TLS handshake, so the certificate is set directly on each request's
    /// connection; null means no certificate is presented.
    /// </summary>
    public static HttpMessageHandler CreateWorkerHandler(this ControllerFactory factory, X509Certificate2? certificate) =>
        factory.Server.CreateHandler(context => context.Connection.ClientCertificate = certificate);

    /// <summary>
    /// The https base address makes every request arrive over the HTTPS scheme.
    /// </summary>
    public static HttpClient CreateWorkerClient(this ControllerFactory factory, X509Certificate2? certificate) =>
        new(factory.CreateWorkerHandler(certificate)) { BaseAddress = new Uri("https://localhost/") };
}
