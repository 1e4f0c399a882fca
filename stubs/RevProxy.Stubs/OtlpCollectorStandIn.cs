// Stand-in for the OpenTelemetry collector: it accepts OTLP over HTTP (POST /v1/metrics,
// /v1/traces, /v1/logs) and over gRPC (the three collector services' Export), logs each payload's
// signal, content type and byte count, and keeps nothing. It is not a collector: it decodes and
// forwards no telemetry.
public static class OtlpCollectorStandIn
{
    public static void MapOtlpCollector(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("OtlpCollector");

        foreach (var signal in new[] { "metrics", "traces", "logs" })
        {
            app.MapPost($"/v1/{signal}", async (HttpRequest request) =>
            {
                var bytes = await CountAsync(request.Body);
                logger.LogInformation("OTLP/HTTP {Signal}: {ContentType}, {Bytes} bytes.", signal, request.ContentType, bytes);
                // An empty Export*ServiceResponse message.
                return Results.Bytes([], "application/x-protobuf");
            });
        }

        foreach (var (service, signal) in new[] { ("metrics.v1.MetricsService", "metrics"), ("trace.v1.TraceService", "traces"), ("logs.v1.LogsService", "logs") })
        {
            app.MapPost($"/opentelemetry.proto.collector.{service}/Export", async (HttpContext context) =>
            {
                var bytes = await CountAsync(context.Request.Body);
                logger.LogInformation("OTLP/gRPC {Signal}: {ContentType}, {Bytes} bytes.", signal, context.Request.ContentType, bytes);
                // One gRPC message frame (not compressed, length 0) holding the empty response.
                context.Response.ContentType = "application/grpc";
                await context.Response.Body.WriteAsync(new byte[5]);
                context.Response.AppendTrailer("grpc-status", "0");
            });
        }
    }

    private static async Task<long> CountAsync(Stream body)
    {
        var buffer = new byte[16 * 1024];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer)) > 0)
        {
            total += read;
        }

        return total;
    }
}
