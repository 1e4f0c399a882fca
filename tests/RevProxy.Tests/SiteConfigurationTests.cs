/*
 * Exercises site configuration over HTTP as an operator: routes, clusters and upstream CAs. Each
 * write bumps the site's ConfigGeneration, which serves as the quoted ETag and is checked against
 * If-Match when one is sent. Writes leave audit events and notification outbox rows, and the
 * hosted outbox processor, polled fast here, pushes them to workers connected to the config hub.
 * OutboxProcessorTests builds that processor by hand with a recording transport and a manual clock
 * to check one-time publishing, exponential backoff and dead-lettering.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RevProxy.Controller.Data;
using RevProxy.Controller.Services;
using RevProxy.Models;

namespace RevProxy.Tests;

public sealed class SiteConfigurationTests : IDisposable
{
    private readonly ControllerFactory _factory = new();
    private readonly HttpClient _operator;

    public SiteConfigurationTests()
    {
        // A 200 ms poll so the hosted processor publishes promptly; the hub test waits this long
        // before checking PublishedAt.
        _factory.Settings["OutboxProcessor:PollInterval"] = "00:00:00.200";
        _operator = _factory.CreateClientAs("revproxy.operator");
    }

    public void Dispose() => _factory.Dispose();

    private static HttpRequestMessage Request(HttpMethod method, string url, object? body = null, string? ifMatch = null)
    {
        // A null body sends no content at all.
        var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        if (ifMatch is not null)
        {
            // TryAddWithoutValidation passes the value exactly as given, so weak or malformed tags
            // reach the server for it to judge.
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        }

        return request;
    }

    [Fact]
    public async Task Route_changes_raise_the_generation_and_are_audited_and_announced()
    {
        var site = await _factory.SiteAsync();
        var clusterId = site.Clusters[0].ClusterId;
        var routes = $"/api/sites/{site.SiteId}/routes";

        // A seeded site starts at generation 1, so the first change returns ETag "2". Host names
        // that differ only in case collapse to one lowercase entry.
        var created = await _operator.SendAsync(Request(HttpMethod.Post, routes, new CreateRouteModel { ClusterId = clusterId, Hosts = ["Shop.Example.com", "shop.example.com"] }));
        var route = await created.Content.ReadFromJsonAsync<RouteModel>();
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("\"2\"", created.Headers.ETag!.Tag);
        Assert.Equal(["shop.example.com"], route!.Hosts);

        // If-Match "2" matches the current generation, so the update passes and moves the site to
        // 3.
        var updated = await _operator.SendAsync(Request(HttpMethod.Put, $"{routes}/{route.RouteId}", new UpdateRouteModel { ClusterId = clusterId, MatchPath = "/api/{**rest}" }, "\"2\""));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("\"3\"", updated.Headers.ETag!.Tag);

        // With no If-Match the delete is not checked for staleness, and it still bumps the
        // generation to 4.
        var deleted = await _operator.SendAsync(Request(HttpMethod.Delete, $"{routes}/{route.RouteId}"));
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Equal("\"4\"", deleted.Headers.ETag!.Tag);

        // One audit event and one outbox row per change, carrying generations 2, 3 and 4.
        Assert.Equal(3, await _factory.WithDbAsync(db => db.AuditEvents.CountAsync(a => a.ResourceType == "route")));
        var notices = await _factory.WithDbAsync(db => db.NotificationOutbox.Select(n => n.Generation).ToListAsync());
        Assert.Equal([2L, 3L, 4L], notices.Order());
    }

    [Fact]
    public async Task Route_requests_are_refused_for_bad_input_and_stale_or_malformed_generations()
    {
        var site = await _factory.SiteAsync();
        var otherSite = await _factory.SiteAsync(name: "other");
        var idle = await _factory.WithDbAsync(db =>
        {
            // A cluster whose only destination is disabled.
            var cluster = new ClusterEntity { SiteId = site.SiteId, Name = "idle", Destinations = [new DestinationEntity { Address = "http://10.0.0.6/", IsEnabled = false }] };
            db.Clusters.Add(cluster);
            return Task.FromResult(cluster);
        });
        var routes = $"/api/sites/{site.SiteId}/routes";
        var valid = new CreateRouteModel { ClusterId = site.Clusters[0].ClusterId };

        async Task<HttpStatusCode> Send(HttpRequestMessage request) => (await _operator.SendAsync(request)).StatusCode;

        // Refused: a wildcard directly over a top-level label, a cluster from another site, and an
        // enabled route on a cluster with no enabled destination. A disabled route may use that
        // cluster.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(Request(HttpMethod.Post, routes, new CreateRouteModel { ClusterId = valid.ClusterId, Hosts = ["*.com"] })));
        Assert.Equal(HttpStatusCode.BadRequest, await Send(Request(HttpMethod.Post, routes, new CreateRouteModel { ClusterId = otherSite.Clusters[0].ClusterId })));
        Assert.Equal(HttpStatusCode.BadRequest, await Send(Request(HttpMethod.Post, routes, new CreateRouteModel { ClusterId = idle.ClusterId })));
        Assert.Equal(HttpStatusCode.Created, await Send(Request(HttpMethod.Post, routes, new CreateRouteModel { ClusterId = idle.ClusterId, IsEnabled = false })));
        // An unknown route and an unknown site both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, await Send(Request(HttpMethod.Put, $"{routes}/{Guid.NewGuid()}", valid)));
        Assert.Equal(HttpStatusCode.NotFound, await Send(Request(HttpMethod.Post, $"/api/sites/{Guid.NewGuid()}/routes", valid)));

        // A weak tag is refused as malformed (400). A stale strong tag is 409, and the reply
        // carries the current ETag so the client can retry with it.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(Request(HttpMethod.Post, routes, valid, "W/\"2\"")));
        var stale = await _operator.SendAsync(Request(HttpMethod.Post, routes, valid, "\"1\""));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("\"2\"", stale.Headers.ETag!.Tag);
        Assert.Equal(HttpStatusCode.Created, await Send(Request(HttpMethod.Post, routes, valid, "\"2\"")));
        // Only the two successful creates count: 1 → 2 for the disabled route and 2 → 3 for the
        // last; refused requests leave the generation alone.
        Assert.Equal(3, await _factory.WithDbAsync(db => db.Sites.Where(s => s.SiteId == site.SiteId).Select(s => s.ConfigGeneration).SingleAsync()));
    }

    [Fact]
    public async Task Clusters_are_created_updated_and_deleted_unless_a_route_uses_them()
    {
        var site = await _factory.SiteAsync();
        var clusters = $"/api/sites/{site.SiteId}/clusters";

        var created = await _operator.PostAsJsonAsync(clusters, new CreateClusterModel
        {
            Name = "api",
            Destinations = [new DestinationModel { Address = "http://10.0.0.7:80/", Weight = 50 }],
        });
        var cluster = await created.Content.ReadFromJsonAsync<ClusterModel>();
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(50, Assert.Single(cluster!.Destinations).Weight);

        // Destinations left out of the update keep the existing one.
        var updated = await _operator.PutAsJsonAsync($"{clusters}/{cluster.ClusterId}", new UpdateClusterModel { Name = "api-v2", LoadBalancingPolicy = "RoundRobin" });
        var renamed = await updated.Content.ReadFromJsonAsync<ClusterModel>();
        Assert.Equal(("api-v2", "RoundRobin", 1), (renamed!.Name, renamed.LoadBalancingPolicy, renamed.Destinations.Count));

        await _operator.PostAsJsonAsync($"/api/sites/{site.SiteId}/routes", new CreateRouteModel { ClusterId = cluster.ClusterId });
        // Deleting a cluster that a route points at is a 409.
        Assert.Equal(HttpStatusCode.Conflict, (await _operator.DeleteAsync($"{clusters}/{cluster.ClusterId}")).StatusCode);
        // Cluster create, cluster update and route create raise the generation 1 → 4; the refused
        // delete does not.
        Assert.Equal(4, await _factory.WithDbAsync(db => db.Sites.Where(s => s.SiteId == site.SiteId).Select(s => s.ConfigGeneration).SingleAsync()));

        // The seeded backend cluster has no route, so it can be deleted, and its destinations go
        // with it.
        Assert.Equal(HttpStatusCode.NoContent, (await _operator.DeleteAsync($"{clusters}/{site.Clusters[0].ClusterId}")).StatusCode);
        Assert.Equal(0, await _factory.WithDbAsync(db => db.Destinations.CountAsync(d => d.ClusterId == site.Clusters[0].ClusterId)));
    }

    /// <summary>
    /// A self-signed ECDSA certificate valid from 30 days ago to daysLeft days ahead; a negative
    /// daysLeft yields one already expired.
    /// </summary>
    private static string CaPem(string name, int daysLeft)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(daysLeft));
        return certificate.ExportCertificatePem();
    }

    [Fact]
    public async Task Upstream_cas_are_listed_by_expiry_added_once_and_deleted()
    {
        var site = await _factory.SiteAsync();
        var cas = $"/api/sites/{site.SiteId}/upstream-cas";
        var later = CaPem("Later Root", 300);

        // A two-certificate PEM yields one stored entry, reported as Later Root, the one expiring
        // later. The list holds two entries after the two posts.
        var added = await _operator.PostAsJsonAsync(cas, new CreateUpstreamCaModel { Pem = CaPem("Intermediate", 100) + "\n" + later });
        Assert.Equal(HttpStatusCode.Created, added.StatusCode);
        Assert.Equal("CN=Later Root", (await added.Content.ReadFromJsonAsync<UpstreamCaModel>())!.Subject);
        await _operator.PostAsJsonAsync(cas, new CreateUpstreamCaModel { Pem = CaPem("Sooner Root", 10) });

        var listed = await _operator.GetFromJsonAsync<UpstreamCaModel[]>(cas);
        // Listed by expiry ascending: the 10-day certificate before the 300-day one.
        Assert.Equal(["CN=Sooner Root", "CN=Later Root"], listed!.Select(ca => ca.Subject));

        var duplicate = await _operator.PostAsJsonAsync(cas, new CreateUpstreamCaModel { Pem = later });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        // Adding a certificate already stored is a 409 whose body is the stored entry.
        Assert.Equal(listed[1].UpstreamCaId, (await duplicate.Content.ReadFromJsonAsync<UpstreamCaModel>())!.UpstreamCaId);
        // Empty text, a PEM block whose contents are not a certificate, text with no PEM block and
        // an expired certificate each answer 400.
        foreach (var bad in new[] { "", "-----BEGIN CERTIFICATE-----\nAAAA\n-----END CERTIFICATE-----", "no certificate here", CaPem("Old", -1) })
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await _operator.PostAsJsonAsync(cas, new CreateUpstreamCaModel { Pem = bad })).StatusCode);
        }

        // A stale If-Match on add and on delete is 409 and changes nothing, as the count of two
        // shows.
        Assert.Equal(HttpStatusCode.Conflict, (await _operator.SendAsync(Request(HttpMethod.Post, cas, new CreateUpstreamCaModel { Pem = CaPem("Stale", 10) }, "\"1\""))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _operator.SendAsync(Request(HttpMethod.Delete, $"{cas}/{listed[0].UpstreamCaId}", ifMatch: "\"1\""))).StatusCode);
        Assert.Equal(2, (await _operator.GetFromJsonAsync<UpstreamCaModel[]>(cas))!.Length);
        Assert.Equal(HttpStatusCode.NoContent, (await _operator.DeleteAsync($"{cas}/{listed[0].UpstreamCaId}")).StatusCode);
        Assert.Single((await _operator.GetFromJsonAsync<UpstreamCaModel[]>(cas))!);
    }

    [Fact]
    public async Task A_route_change_reaches_a_connected_worker_as_a_config_hint()
    {
        var region = await _factory.RegionAsync();
        var worker = await _factory.WorkerAsync(region.RegionId, "edge-1");
        var certificate = await _factory.IssueAsync(worker);
        var site = await _factory.SiteAsync();
        // Long polling, sending the worker's client certificate through the factory's handler.
        await using var connection = new HubConnectionBuilder()
            .WithUrl("https://localhost/hubs/config", HttpTransportType.LongPolling, options =>
                options.HttpMessageHandlerFactory = _ => _factory.CreateWorkerHandler(certificate))
            .Build();
        var received = new TaskCompletionSource<NotificationHintModel>();
        // TrySetResult keeps the first hint and ignores any later ones.
        connection.On<NotificationHintModel>("configHint", hint => received.TrySetResult(hint));
        await connection.StartAsync();

        await _operator.PostAsJsonAsync($"/api/sites/{site.SiteId}/routes", new CreateRouteModel { ClusterId = site.Clusters[0].ClusterId });

        // Generation 2 is the seeded site's first change; WaitAsync bounds the wait at ten
        // seconds.
        var hint = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((site.SiteId, 2L, NotificationEventTypeModel.SiteConfigUpdated), (hint.SiteId!.Value, hint.Generation, hint.EventType));
        // The hint can arrive before the processor marks the row published, hence the pause.
        await Task.Delay(200);
        Assert.NotNull(await _factory.WithDbAsync(db => db.NotificationOutbox.Select(n => n.PublishedAt).SingleAsync()));
    }

    [Fact]
    public async Task Config_hub_refuses_a_caller_without_a_worker_certificate()
    {
        await using var connection = new HubConnectionBuilder()
            .WithUrl("https://localhost/hubs/config", HttpTransportType.LongPolling, options =>
                options.HttpMessageHandlerFactory = _ => _factory.CreateWorkerHandler(null))
            .Build();

        // Without a certificate the connection is refused, which surfaces as HttpRequestException
        // from StartAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => connection.StartAsync());
    }
}

/// <summary>
/// The outbox processor driven by hand, with its own transport and clock; the hosted one is
/// removed so it stays out of the way.
/// </summary>
public sealed class OutboxProcessorTests : IDisposable
{
    private readonly ControllerFactory _factory = new();
    private readonly ManualTime _time = new();
    private readonly RecordingTransport _transport = new();

    public OutboxProcessorTests()
    {
        // With every hosted service removed, only the explicit ProcessBatchAsync calls touch the
        // outbox.
        _factory.TestServices = services => services.RemoveAll<IHostedService>();
    }

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Transport, clock and options are passed explicitly, and the remaining constructor arguments
    /// come from the factory's services. The options allow three attempts with a 2-second base
    /// backoff.
    /// </summary>
    private OutboxProcessor CreateProcessor() => ActivatorUtilities.CreateInstance<OutboxProcessor>(
        _factory.Services,
        _transport,
        (TimeProvider)_time,
        Options.Create(new OutboxProcessorOptions { MaxAttempts = 3, BaseBackoff = TimeSpan.FromSeconds(2) }));

    private Task<NotificationOutboxEntity> QueueAsync() => _factory.WithDbAsync(db =>
    {
        new OutboxNotificationPublisher(db).Enqueue(new NotificationHintModel { SiteId = Guid.NewGuid(), Generation = 7 });
        // The row is read back from the change tracker to get its id.
        return Task.FromResult(db.ChangeTracker.Entries<NotificationOutboxEntity>().Single().Entity);
    });

    private Task<NotificationOutboxEntity> ReloadAsync(Guid id) =>
        _factory.WithDbAsync(db => db.NotificationOutbox.SingleAsync(n => n.NotificationOutboxId == id));

    [Fact]
    public async Task A_row_is_published_once()
    {
        var row = await QueueAsync();
        var processor = CreateProcessor();

        // The second batch finds the row already published and sends nothing.
        await processor.ProcessBatchAsync(default);
        await processor.ProcessBatchAsync(default);

        Assert.Equal(7, Assert.Single(_transport.Sent).Generation);
        Assert.Equal(_time.Now, (await ReloadAsync(row.NotificationOutboxId)).PublishedAt);
    }

    [Fact]
    public async Task A_failing_send_backs_off_then_is_dead_lettered()
    {
        var row = await QueueAsync();
        var processor = CreateProcessor();
        _transport.Fail = true;

        await processor.ProcessBatchAsync(default);
        var first = await ReloadAsync(row.NotificationOutboxId);
        // First failure: one attempt, a retry at now + 2 s (the base backoff), and the exception
        // message kept as LastError.
        Assert.Equal((1, _time.Now.AddSeconds(2), "send failed"), (first.Attempts, first.NextAttemptAt, first.LastError));

        // Not due yet: left alone.
        await processor.ProcessBatchAsync(default);
        Assert.Equal(1, (await ReloadAsync(row.NotificationOutboxId)).Attempts);

        _time.Now += TimeSpan.FromSeconds(2);
        await processor.ProcessBatchAsync(default);
        // The second failure doubles the delay: retry at now + 4 s.
        Assert.Equal(_time.Now.AddSeconds(4), (await ReloadAsync(row.NotificationOutboxId)).NextAttemptAt);
        _time.Now += TimeSpan.FromSeconds(4);
        // The third failure reaches MaxAttempts 3 and dead-letters the row; the ten-minute jump
        // shows nothing retries it afterwards.
        await processor.ProcessBatchAsync(default);
        _time.Now += TimeSpan.FromMinutes(10);
        await processor.ProcessBatchAsync(default);

        var last = await ReloadAsync(row.NotificationOutboxId);
        Assert.Equal(3, last.Attempts);
        Assert.NotNull(last.FailedPermanentlyAt);
        Assert.Null(last.PublishedAt);
        // Three transport calls in total, counting the failures.
        Assert.Equal(3, _transport.Attempts);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so the clock moves only when a test sets Now.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class RecordingTransport : IHintTransport
    {
        public List<NotificationHintModel> Sent { get; } = [];
        public bool Fail { get; set; }
        public int Attempts { get; private set; }

        public Task SendAsync(NotificationHintModel hint, CancellationToken cancellationToken)
        {
            // Counted before the failure check, so failed sends are counted too.
            Attempts++;
            if (Fail)
            {
                throw new InvalidOperationException("send failed");
            }

            Sent.Add(hint);
            return Task.CompletedTask;
        }
    }
}
