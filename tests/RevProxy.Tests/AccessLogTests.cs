/*
 * Integration and unit tests for the access-log path. A worker posts batches to the controller,
 * rows land in the telemetry database, a SignalR hub tails matching rows to subscribers, and the
 * formatter renders rows as text. xUnit builds a new class instance for each test, so each test
 * gets its own ControllerFactory and its own databases, and these are disposed when the test ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Controller.Services.Observability;
using RevProxy.Models;

namespace RevProxy.Tests;

public sealed class AccessLogTests : IDisposable
{
    private readonly ControllerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// The 09:30 timestamp at +02:00 is 07:30 UTC, which is what the stored row must show.
    /// ContentLength 12 and Location eu-1 are expected back as RequestBytes and Region.
    /// </summary>
    private static AccessLogBatchEntryModel Entry(Guid? siteId, int status, string url = "https://shop.example.com/cart?item=7") => new()
    {
        Request = new AccessLogRequestModel
        {
            Timestamp = new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.FromHours(2)),
            Method = "GET",
            TargetUrl = new Uri(url),
            ContentLength = 12,
            Protocol = "HTTP/1.1",
            RemoteBrowserIp = "203.0.113.9",
            UserAgent = "curl/8",
        },
        Response = new AccessLogResponseModel { StatusCode = status, SizeBytes = 512, Duration = TimeSpan.FromMilliseconds(12.5) },
        Proxy = new AccessLogProxyModel { SiteId = siteId, Location = "eu-1" },
    };

    /// <summary>
    /// Creates an organization, a region and a worker in that organization, then returns a client
    /// that calls as that worker, together with the organization id.
    /// </summary>
    private async Task<(HttpClient Worker, Guid OrganizationId)> WorkerClientAsync()
    {
        var organizationId = await _factory.OrganizationAsync("Acme");
        var region = await _factory.RegionAsync();
        var worker = await _factory.WorkerAsync(region.RegionId, "edge-1", organizationId);
        return (_factory.CreateWorkerClient(await _factory.IssueAsync(worker)), organizationId);
    }

    [Fact]
    public async Task A_batch_stores_the_entries_of_the_workers_own_sites()
    {
        var (worker, organizationId) = await WorkerClientAsync();
        var own = await _factory.SiteAsync(organizationId);
        // The second site is created without the worker's organization id, so its entries belong
        // to a site outside the worker's organization.
        var foreign = await _factory.SiteAsync(name: "platform-site");

        var response = await worker.PostAsJsonAsync("/worker/access-log/batch", new AccessLogBatchModel
        {
            Entries = [Entry(own.SiteId, 503), Entry(foreign.SiteId, 200), Entry(Guid.NewGuid(), 200), Entry(null, 200)],
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var counts = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Of the four entries, only the one for the worker's own site is stored. The other
        // organization's site, an unknown site id and a missing site id are counted as received
        // but dropped.
        Assert.Equal((4, 1), (counts.GetProperty("received").GetInt32(), counts.GetProperty("stored").GetInt32()));
        var row = await _factory.WithTelemetryAsync(db => db.AccessLog.SingleAsync());
        // The target URL is split into host, path and a query without its question mark, and the
        // time is kept as a UTC DateTime.
        Assert.Equal(
            (new DateTime(2026, 12, 14, 7, 30, 0), organizationId, own.SiteId, "shop.example.com", "/cart", "item=7", "GET", "HTTP/1.1"),
            (row.OccurredAt, row.OrganizationId, row.SiteId!.Value, row.Host, row.Path, row.Query, row.Method, row.Protocol));
        Assert.Equal((12L, "203.0.113.9", "curl/8", 503, 512L, 12.5, "eu-1"),
            (row.RequestBytes!.Value, row.ClientIp, row.UserAgent, row.Status, row.ResponseBytes!.Value, row.DurationMs, row.Region));
        // An empty batch is answered with 202 Accepted instead of 200.
        Assert.Equal(HttpStatusCode.Accepted, (await worker.PostAsJsonAsync("/worker/access-log/batch", new AccessLogBatchModel())).StatusCode);
    }

    [Fact]
    public async Task Live_tail_sends_matching_lines_of_the_subscribed_site_until_unsubscribed()
    {
        var (worker, organizationId) = await WorkerClientAsync();
        var site = await _factory.SiteAsync(organizationId);
        var foreign = await _factory.SiteAsync(await _factory.OrganizationAsync("Other"), "foreign");
        var token = ControllerFactory.CreateToken(["revproxy.viewer"], organizationId: organizationId);
        await using var connection = new HubConnectionBuilder()
            .WithUrl("http://localhost/hubs/access-log", HttpTransportType.LongPolling, options =>
            {
                // The TestServer handler serves plain HTTP requests, which is why the connection
                // uses the long-polling transport.
                options.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        var lines = new List<AccessLogLineModel>();
        var received = new SemaphoreSlim(0);
        connection.On<AccessLogLineModel>(AccessLogBroadcaster.LineMethodName, line =>
        {
            // The handler runs on a connection thread while the test later reads the list, hence
            // the lock; each line releases the semaphore once.
            lock (lines)
            {
                lines.Add(line);
            }

            received.Release();
        });
        await connection.StartAsync();

        // Subscribing to another organization's site or to an unknown site id is refused with a
        // HubException.
        await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync("Subscribe", foreign.SiteId, (AccessLogFilter?)null));
        await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync("Subscribe", Guid.NewGuid(), (AccessLogFilter?)null));
        // The filter keeps 5xx rows whose path contains CART, ignoring case. Of the three entries,
        // 200 on /cart fails the status class, 502 on /home fails the path, and only 503 on /cart
        // passes.
        await connection.InvokeAsync("Subscribe", site.SiteId, new AccessLogFilter { StatusClasses = [5], PathSubstring = "CART" });
        await worker.PostAsJsonAsync("/worker/access-log/batch", new AccessLogBatchModel
        {
            Entries = [Entry(site.SiteId, 200), Entry(site.SiteId, 502, "https://shop.example.com/home"), Entry(site.SiteId, 503)],
        });
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));

        await connection.InvokeAsync("Unsubscribe");
        await worker.PostAsJsonAsync("/worker/access-log/batch", new AccessLogBatchModel { Entries = [Entry(site.SiteId, 503)] });
        // The half-second wait gives the post-unsubscribe 503 time to arrive, so the single-line
        // check shows it was not sent.
        await Task.Delay(500);
        Assert.Equal((503, "/cart"), (Assert.Single(lines).Status, lines[0].Path));
    }

    [Fact]
    public void Filter_narrows_by_status_class_and_path()
    {
        var row = new AccessLogEntity { Status = 404, Path = "/v1/API/users" };

        Assert.True(AccessLogBroadcaster.MatchesFilter(row, null));
        // Status 404 is in class 4, which is listed, and api matches API because the path check
        // ignores case.
        Assert.True(AccessLogBroadcaster.MatchesFilter(row, new AccessLogFilter { StatusClasses = [4, 5], PathSubstring = "api" }));
        Assert.False(AccessLogBroadcaster.MatchesFilter(row, new AccessLogFilter { StatusClasses = [5] }));
        Assert.False(AccessLogBroadcaster.MatchesFilter(row, new AccessLogFilter { PathSubstring = "orders" }));
    }

    [Fact]
    public void Formatter_writes_combined_log_lines_with_dashes_for_missing_values()
    {
        // The time 09:05:03 at +01:00 must print as 08:05:03 +0000.
        var full = new AccessLogLineModel(1, new DateTimeOffset(2026, 12, 14, 9, 5, 3, TimeSpan.FromHours(1)), Guid.NewGuid(), "203.0.113.9",
            "GET", "/cart", "item=7", "HTTP/2", 200, 2326, 12.5, "curl/8", "https://ref.example/", null, null, null, "abc123", null, null, null, null);
        // The with-copy clears the optional fields; an empty CorrelationId is written as a dash,
        // just like a null.
        var sparse = full with { ClientIp = null, Query = null, ResponseBytes = null, Referer = null, UserAgent = null, CorrelationId = "" };

        Assert.Equal("203.0.113.9 - - [14/Dec/2026:08:05:03 +0000] \"GET /cart?item=7 HTTP/2\" 200 2326 \"https://ref.example/\" \"curl/8\" 12.5 abc123",
            AccessLogFormatter.Format(full));
        Assert.Equal("- - - [14/Dec/2026:08:05:03 +0000] \"GET /cart HTTP/2\" 200 - \"-\" \"-\" 12.5 -",
            AccessLogFormatter.Format(sparse));
    }
}
