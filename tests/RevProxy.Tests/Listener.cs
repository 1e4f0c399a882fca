/*
 * Starts an in-process Kestrel server on a loopback port chosen by the OS and copies each
 * request's path, content type and body into a queue. It answers each request with a status code
 * looked up by path. Tests read BaseAddress after StartAsync returns, point a component at it,
 * then inspect Requests. StatusByPath must be filled before the requests it should affect arrive.
 * Requests with content type application/grpc also get a gRPC-framed reply, so an OTLP gRPC
 * exporter treats the export as accepted.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RevProxy.Tests;

/// <summary>
/// A loopback HTTP server of the test's own that records every request it is sent.
/// </summary>
public sealed class Listener : IAsyncDisposable
{
    private readonly WebApplication _app;

    public sealed record Received(string Path, string? ContentType, byte[] Body);

    public ConcurrentQueue<Received> Requests { get; } = new();

    /// <summary>Status code per request path; 200 when absent.</summary>
    public Dictionary<string, int> StatusByPath { get; } = [];

    public string BaseAddress { get; }

    private Listener(WebApplication app, string baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    public static async Task<Listener> StartAsync(HttpProtocols protocols = HttpProtocols.Http1)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, and protocols selects HTTP/1.1 or HTTP/2; gRPC
        // clients need HTTP/2.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, 0, endpoint => endpoint.Protocols = protocols));
        var app = builder.Build();
        // Declared before the handler so the lambda can capture it. It is assigned before
        // StartAsync returns the instance, so any request a test sends finds it set.
        Listener? listener = null;
        app.Run(async context =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            listener!.Requests.Enqueue(new Received(context.Request.Path, context.Request.ContentType, body.ToArray()));
            context.Response.StatusCode = listener.StatusByPath.GetValueOrDefault(context.Request.Path, StatusCodes.Status200OK);
            if (context.Request.ContentType == "application/grpc")
            {
                // One empty gRPC message and an OK status, as a collector answers an export.
                context.Response.ContentType = "application/grpc";
                await context.Response.Body.WriteAsync(new byte[5]);
                // The grpc-status trailer goes after the body, which is where a gRPC client reads
                // the call's outcome.
                context.Response.AppendTrailer("grpc-status", "0");
            }
        });
        await app.StartAsync();
        // The real bound address is only known once the server runs, hence it is read after
        // StartAsync; Single holds because exactly one endpoint is configured.
        var address = app.Services.GetRequiredService<IServer>().Features.GetRequiredFeature<IServerAddressesFeature>().Addresses.Single();
        // Ends the address with exactly one slash so relative paths such as "v1/metrics" combine
        // under it.
        listener = new Listener(app, address.TrimEnd('/') + "/");
        return listener;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
