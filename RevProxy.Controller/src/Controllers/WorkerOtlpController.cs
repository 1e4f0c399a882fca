/*
 * Accepts OTLP metrics, traces and logs from certificate-authenticated workers and streams each
 * request body to the matching v1 path of a named HttpClient. All three actions share one relay
 * method, which logs whether otelcol accepted the batch, answered with an error or could not be
 * reached, and then answers 200 in each of those cases.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace RevProxy.Controller.Controllers;

/// <summary>
/// Local OTLP relay: workers POST their telemetry to the controller, which forwards the exact
/// protobuf bytes to the otelcol gateway. The relay is deliberately fire-and-forget on the worker
/// side: a failed forward answers 200 so a worker with a broken/absent otelcol never burns its
/// buffer — telemetry is allowed to be lost, it must never starve worker state reporting.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = CertificateAuthenticationDefaults.AuthenticationScheme, Policy = "RevProxy.Worker")]
[Route("worker/otlp/v1")]
public sealed class WorkerOtlpController : ControllerBase
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<WorkerOtlpController> logger;

    /// <summary>
    /// Name of the IHttpClientFactory registration whose configured base address and handlers the
    /// relay uses. The relative path posted in RelayAsync resolves against that base address.
    /// </summary>
    private const string RelayClientName = "otelcol-relay";

    public WorkerOtlpController(
        IHttpClientFactory httpClientFactory,
        ILogger<WorkerOtlpController> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
    }

    [HttpPost("metrics")]
    public Task<IActionResult> Metrics(CancellationToken cancellationToken)
        => this.RelayAsync("metrics", cancellationToken);

    [HttpPost("traces")]
    public Task<IActionResult> Traces(CancellationToken cancellationToken)
        => this.RelayAsync("traces", cancellationToken);

    [HttpPost("logs")]
    public Task<IActionResult> Logs(CancellationToken cancellationToken)
        => this.RelayAsync("logs", cancellationToken);

    private async Task<IActionResult> RelayAsync(string signal, CancellationToken cancellationToken)
    {
        // The worker id claim is only used to label log lines. A missing claim shows as
        // "<unknown>" and does not reject the request.
        string? workerIdClaim = this.User.FindFirst("revproxy:workerId")?.Value;
        // Whatever encoding the worker declared reaches otelcol unchanged. Binary protobuf is
        // assumed only when no Content-Type header arrived.
        string contentType = this.Request.ContentType ?? "application/x-protobuf";
        try
        {
            var httpClient = this.httpClientFactory.CreateClient(RelayClientName);
            using (var content = new StreamContent(this.Request.Body))
            {
                // Added without validation, so the incoming value is passed through as a raw
                // string rather than parsed and possibly rejected.
                content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                // For example, signal "traces" posts to v1/traces.
                using var response = await httpClient.PostAsync("v1/" + signal, content, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    this.logger.LogWarning(
                        "OTLP {Signal} relay returned {Status} from otelcol; worker {WorkerId} continues uninterrupted.",
                        signal, (int)response.StatusCode, workerIdClaim ?? "<unknown>");
                }
                else
                {
                    this.logger.LogDebug(
                        "OTLP {Signal} relayed for worker {WorkerId} (otelcol {Status}).",
                        signal, workerIdClaim ?? "<unknown>", (int)response.StatusCode);
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport failures and cancellations are caught. TaskCanceledException covers
            // both an HttpClient timeout and the worker aborting its request, and any other
            // exception escapes instead of becoming 200.
            this.logger.LogInformation(
                "OTLP {Signal} relay unavailable for worker {WorkerId}: {Reason}. Telemetry batch dropped.",
                signal, workerIdClaim ?? "<unknown>", ex.Message);
        }

        return this.Ok();
    }
}
