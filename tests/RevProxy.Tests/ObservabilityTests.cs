/*
 * Seeds hourly request counts, access-log rows and worker health samples straight into the
 * telemetry store through the factory. It then reads them back through the observability endpoints
 * as a viewer and checks the sums, orderings, windows and resolutions reported. Timestamps sit
 * relative to the current UTC hour, so the default windows cover the recent rows and leave out the
 * 30-hour-old ones. OtlpTests covers telemetry leaving the controller: worker OTLP posts relayed
 * to a Listener, and the controller's own OpenTelemetry export over gRPC.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using RevProxy.Controller.Data;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Models;

namespace RevProxy.Tests;

public sealed class ObservabilityTests : IDisposable
{
    /// <summary>
    /// The current UTC hour with minutes cut off, so seeded buckets fall on hour boundaries.
    /// Because it is static, it is computed once and shared by every test in the class.
    /// </summary>
    private static readonly DateTime Hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
    private readonly ControllerFactory _factory = new();
    private readonly HttpClient _viewer;

    public ObservabilityTests()
    {
        // A one-day raw access-log retention; the download test relies on it capping a week-long
        // request at 24 hours.
        _factory.Settings["Telemetry:Retention:RawAccessLog"] = "1.00:00:00";
        _viewer = _factory.CreateClientAs("revproxy.viewer");
    }

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Total is the sum of the three status classes. Each row adds 100 request bytes and 1000
    /// response bytes, which the fleet byte total counts on.
    /// </summary>
    private static RequestCountHourlyEntity Hourly(Guid siteId, int hoursAgo, long total2xx, long total4xx = 0, long total5xx = 0) => new()
    {
        SiteId = siteId,
        OrganizationId = RevProxyDbContext.PlatformOrganizationId,
        BucketHour = Hour.AddHours(-hoursAgo),
        Status2xx = total2xx,
        Status4xx = total4xx,
        Status5xx = total5xx,
        Total = total2xx + total4xx + total5xx,
        RequestBytes = 100,
        ResponseBytes = 1000,
    };

    private static AccessLogEntity Row(Guid siteId, TimeSpan age, string path, int status = 200, double durationMs = 10) => new()
    {
        OccurredAt = DateTime.UtcNow - age,
        OrganizationId = RevProxyDbContext.PlatformOrganizationId,
        SiteId = siteId,
        Host = "shop.example.com",
        Method = "GET",
        Path = path,
        Protocol = "HTTP/1.1",
        Status = status,
        DurationMs = durationMs,
        CorrelationId = "c-" + path.Trim('/'),
    };

    /// <summary>
    /// Shop gets 10 requests one hour ago (6/3/1), 5 two hours ago and 100 thirty hours ago; blog
    /// gets 4 server errors one hour ago. Access rows: shop /a 404 at 10 ms and /b 200 at 20 ms,
    /// blog /c 503 at 30 ms.
    /// </summary>
    private async Task<(SiteEntity Shop, SiteEntity Blog)> SeedAsync()
    {
        var shop = await _factory.SiteAsync(name: "shop");
        var blog = await _factory.SiteAsync(name: "blog");
        await _factory.WithTelemetryAsync(db =>
        {
            db.RequestCountHourly.AddRange(
                Hourly(shop.SiteId, 1, 6, 3, 1), Hourly(shop.SiteId, 2, 5), Hourly(blog.SiteId, 1, 0, 0, 4), Hourly(shop.SiteId, 30, 100));
            db.AccessLog.AddRange(
                Row(shop.SiteId, TimeSpan.FromMinutes(30), "/a", 404, 10), Row(shop.SiteId, TimeSpan.FromMinutes(20), "/b", 200, 20),
                Row(blog.SiteId, TimeSpan.FromMinutes(10), "/c", 503, 30));
            return Task.FromResult(0);
        });
        return (shop, blog);
    }

    [Fact]
    public async Task Reports_sum_traffic_errors_and_latency_per_site_and_fleet()
    {
        var (shop, blog) = await SeedAsync();

        var traffic = await _viewer.GetFromJsonAsync<SiteTrafficSummaryResponseModel>("/api/observability/sites/traffic");
        // Shop totals 6+3+1+5 = 15 with three 4xx; its 30-hour-old bucket lies outside the default
        // window.
        Assert.Equal([("shop", 15L, 3L), ("blog", 4L, 0L)], traffic!.PerSite.Select(s => (s.DisplayName, s.Total, s.Status4xx)));

        // take=0 still yields one entry, so small values are raised; take=500 returns both sites.
        var top = await _viewer.GetFromJsonAsync<ErrorsTopSitesResponseModel>("/api/observability/errors/top-sites?take=0");
        Assert.Equal("blog", Assert.Single(top!.Entries).DisplayName);
        Assert.Equal(2, (await _viewer.GetFromJsonAsync<ErrorsTopSitesResponseModel>("/api/observability/errors/top-sites?take=500"))!.Entries.Count);

        var fleet = await _viewer.GetFromJsonAsync<FleetTrafficSummaryResponseModel>("/api/observability/fleet/summary");
        // 10+5+4 = 19 requests and 3 rows × 100 = 300 bytes from the three in-window buckets.
        // Latency comes from the access log instead: (10+20+30)/3 = 20 ms over 3 samples.
        Assert.Equal((19L, 300L, 3L, 20.0), (fleet!.TotalRequests, fleet.TotalRequestBytes, fleet.LatencySampleCount, fleet.AverageLatencyMs));

        var latency = await _viewer.GetFromJsonAsync<SiteLatencyResponseModel>($"/api/observability/sites/{shop.SiteId}/latency");
        // Only shop's two access rows count: (10+20)/2 = 15 ms.
        Assert.Equal((2L, 15.0), (latency!.SampleCount, latency.AverageMs));

        var series = await _viewer.GetFromJsonAsync<SiteTrafficSeriesResponseModel>($"/api/observability/sites/{shop.SiteId}/traffic-series");
        Assert.Equal(("shop", "hour"), (series!.DisplayName, series.Resolution));
        // Oldest first: the two-hours-ago bucket (5) before the one-hour-ago bucket (10); the
        // 30-hour bucket is out of window.
        Assert.Equal([5L, 10L], series.Points.Select(p => p.Total));
        Assert.Equal(HttpStatusCode.NotFound, (await _viewer.GetAsync($"/api/observability/sites/{Guid.NewGuid()}/traffic-series")).StatusCode);

        var recent = await _viewer.GetFromJsonAsync<RecentErrorsResponseModel>("/api/observability/errors");
        // Newest first, error statuses only: /c at 10 minutes ago, then /a at 30; /b with 200 is
        // left out.
        Assert.Equal([("/c", "blog"), ("/a", "shop")], recent!.Errors.Select(e => (e.Path, e.SiteDisplayName)));

        // Windows of 0 and 721 hours are both refused, so the accepted range lies between them.
        foreach (var window in new[] { 0, 721 })
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await _viewer.GetAsync($"/api/observability/sites/traffic?windowHours={window}")).StatusCode);
        }
    }

    [Fact]
    public async Task Errors_timeseries_uses_hours_up_to_72_and_days_beyond()
    {
        await SeedAsync();

        var hourly = await _viewer.GetFromJsonAsync<ErrorsTimeseriesResponseModel>("/api/observability/errors/timeseries?windowHours=72");
        var daily = await _viewer.GetFromJsonAsync<ErrorsTimeseriesResponseModel>("/api/observability/errors/timeseries?windowHours=73");

        // Three points for the three hours that have rows, so hours without data get no point even
        // inside a 72-hour window.
        Assert.Equal(("hour", 3), (hourly!.Resolution, hourly.Points.Count));
        // The one-hour-ago point sums both sites: shop's 3 and 1 plus blog's 0 and 4.
        Assert.Equal([(3L, 5L)], hourly.Points.Where(p => p.Bucket == Hour.AddHours(-1)).Select(p => (p.Status4xx, p.Status5xx)));
        Assert.Equal("day", daily!.Resolution);
        // Daily buckets are the distinct UTC dates of the seeded hours, ascending. The 30-hour row
        // is 29 hours before the one-hour row, so it always lands on an earlier date.
        Assert.Equal(new[] { -1, -2, -30 }.Select(h => Hour.AddHours(h).Date).Distinct().Order(), daily.Points.Select(p => p.Bucket));
        // 3+1+4 = 8 errors; the 30-hour bucket holds only 2xx.
        Assert.Equal(8L, daily.Points.Sum(p => p.Status4xx + p.Status5xx));
    }

    [Fact]
    public async Task Worker_health_gives_the_latest_recent_sample_per_worker_with_its_name()
    {
        var region = await _factory.RegionAsync();
        var worker = await _factory.WorkerAsync(region.RegionId, "edge-1");
        await _factory.WithTelemetryAsync(db =>
        {
            // The current minute with seconds dropped, used as the minutely bucket key.
            var minute = Hour.AddMinutes(DateTime.UtcNow.Minute);
            var platform = RevProxyDbContext.PlatformOrganizationId;
            // The -5 minute sample is the newest for edge-1. The third row belongs to no seeded
            // worker and is seven hours old.
            db.WorkerHealthMinutely.AddRange(
                new WorkerHealthMinutelyEntity { WorkerId = worker.WorkerId, OrganizationId = platform, BucketMinute = minute.AddMinutes(-10), IsHealthy = false, LastError = "upstream down" },
                new WorkerHealthMinutelyEntity { WorkerId = worker.WorkerId, OrganizationId = platform, BucketMinute = minute.AddMinutes(-5), IsHealthy = true, AppliedConfigGeneration = 4 },
                new WorkerHealthMinutelyEntity { WorkerId = Guid.NewGuid(), OrganizationId = platform, BucketMinute = minute.AddHours(-7), IsHealthy = true });
            return Task.FromResult(0);
        });

        var health = await _viewer.GetFromJsonAsync<WorkerHealthResponseModel>("/api/observability/workers/health");

        var sample = Assert.Single(health!.Workers);
        // LastError is null because only the latest sample is reported; the earlier failure does
        // not carry over.
        Assert.Equal(("edge-1", true, 4L, null), (sample.WorkerName, sample.IsHealthy, sample.AppliedConfigGeneration, sample.LastError));
    }

    [Fact]
    public async Task Download_writes_the_sites_rows_oldest_first_within_the_retention()
    {
        var shop = await _factory.SiteAsync();
        await _factory.WithTelemetryAsync(db =>
        {
            // /older falls outside the one-day retention and /other-site belongs to another site,
            // so only two lines come back.
            db.AccessLog.AddRange(
                Row(shop.SiteId, TimeSpan.FromMinutes(30), "/new"), Row(shop.SiteId, TimeSpan.FromHours(2), "/old"),
                Row(shop.SiteId, TimeSpan.FromHours(30), "/older"), Row(Guid.NewGuid(), TimeSpan.FromMinutes(5), "/other-site"));
            return Task.FromResult(0);
        });

        var week = await _viewer.GetAsync($"/api/observability/sites/{shop.SiteId}/access-log/download?windowHours=168");
        var lines = (await week.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("text/plain", week.Content.Headers.ContentType!.MediaType);
        // The file name reports 24h, the retention cap, even though 168 hours was asked; it ends
        // with an eight-digit and a six-digit group.
        Assert.Matches($"attachment; filename=\"access-{shop.SiteId:N}-24h-\\d{{8}}-\\d{{6}}\\.log\"", week.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"GET /old HTTP/1.1\" 200", lines[0]);
        // TrimEnd('\r') lets the check pass whether lines end in LF or CRLF; each line ends with
        // the row's correlation id.
        Assert.EndsWith(" c-new", lines[1].TrimEnd('\r'));
        var hour = await _viewer.GetStringAsync($"/api/observability/sites/{shop.SiteId}/access-log/download?windowHours=1");
        Assert.DoesNotContain("/old", hour);

        // Only the listed window sizes are accepted, and 2 is refused with a plain-text message.
        var refused = await _viewer.GetAsync($"/api/observability/sites/{shop.SiteId}/access-log/download?windowHours=2");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("windowHours must be one of: 1, 6, 24, 168.", await refused.Content.ReadAsStringAsync());
    }
}

public sealed class OtlpTests
{
    [Fact]
    public async Task Worker_telemetry_is_relayed_unchanged_and_answered_200_when_the_collector_refuses_or_is_down()
    {
        await using var collector = await Listener.StartAsync();
        // The collector answers 503 for metrics only; other paths get 200.
        collector.StatusByPath["/v1/metrics"] = 503;
        using var factory = new ControllerFactory();
        factory.Settings["Otlp:RelayBaseAddress"] = collector.BaseAddress;
        var region = await factory.RegionAsync();
        // The worker client authenticates with a certificate issued for a seeded worker.
        var worker = factory.CreateWorkerClient(await factory.IssueAsync(await factory.WorkerAsync(region.RegionId, "edge-1")));
        byte[] payload = [0x0a, 0x03, 0x01, 0x02, 0x03];

        async Task<HttpStatusCode> PostAsync(string signal)
        {
            var content = new ByteArrayContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
            return (await worker.PostAsync($"/worker/otlp/v1/{signal}", content)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await PostAsync("traces"));
        Assert.Equal(HttpStatusCode.OK, await PostAsync("metrics"));
        // Stopping the collector makes the logs relay fail to connect, yet the worker still gets
        // 200.
        await collector.DisposeAsync();
        Assert.Equal(HttpStatusCode.OK, await PostAsync("logs"));

        // Metrics is recorded despite its 503 because Listener queues each request before
        // answering. The logs post never arrived.
        Assert.Equal(["/v1/traces", "/v1/metrics"], collector.Requests.Select(r => r.Path));
        // Bodies and content type pass through byte for byte.
        Assert.All(collector.Requests, r => Assert.Equal(("0A03010203", "application/x-protobuf"), (Convert.ToHexString(r.Body), r.ContentType)));
    }

    [Fact]
    public async Task The_controller_exports_its_own_telemetry_only_when_an_otlp_endpoint_is_set()
    {
        // HTTP/2 because the exporter sends OTLP over gRPC; the Listener answers those calls with
        // an OK gRPC status.
        await using var collector = await Listener.StartAsync(HttpProtocols.Http2);
        using (var factory = new ControllerFactory())
        {
            factory.Settings["OTEL_EXPORTER_OTLP_ENDPOINT"] = collector.BaseAddress;
            await factory.CreateClient(new()).GetAsync("/api/user/me");
            // ForceFlush with a 10-second timeout returns true only when pending exports finished
            // successfully within it.
            Assert.True(factory.Services.GetRequiredService<TracerProvider>().ForceFlush(10_000));
            Assert.True(factory.Services.GetRequiredService<MeterProvider>().ForceFlush(10_000));
            Assert.True(factory.Services.GetRequiredService<LoggerProvider>().ForceFlush(10_000));
        }

        // With no endpoint setting, no TracerProvider is registered at all.
        using var quiet = new ControllerFactory();
        Assert.Null(quiet.Services.GetService<TracerProvider>());
        // The paths are the gRPC method names of the three OTLP export services.
        var paths = collector.Requests.Select(r => r.Path).Distinct().ToArray();
        Assert.Contains("/opentelemetry.proto.collector.trace.v1.TraceService/Export", paths);
        Assert.Contains("/opentelemetry.proto.collector.metrics.v1.MetricsService/Export", paths);
        Assert.Contains("/opentelemetry.proto.collector.logs.v1.LogsService/Export", paths);
    }
}
