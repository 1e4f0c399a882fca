/*
 * Adds OpenTelemetry logging, tracing and metrics to the web application, all exported over OTLP
 * to one endpoint. When no usable endpoint is configured, nothing is registered and the builder
 * comes back unchanged. Logging receives its own resource builder, while tracing and metrics get
 * theirs through ConfigureResource, but both carry the same service name, assembly version and
 * environment-variable attributes. Traces include the controller's own ActivitySource, ASP.NET
 * Core requests other than health checks, and outgoing HttpClient calls. Metrics include the
 * controller's meter, runtime, ASP.NET Core and HttpClient measurements.
 */
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace RevProxy.Controller.Observability;

public static class ObservabilitySetup
{
    public static WebApplicationBuilder AddRevProxyObservability(this WebApplicationBuilder builder)
    {
        var endpoint = ResolveOtlpEndpoint(builder.Configuration);
        if (endpoint is null)
        {
            return builder;
        }

        // The standard OTEL_SERVICE_NAME setting wins over Observability:ServiceName, and the
        // fixed default is used only when neither is set.
        var serviceName = builder.Configuration["OTEL_SERVICE_NAME"]
            ?? builder.Configuration["Observability:ServiceName"]
            ?? "revproxy-controller";

        var resourceBuilder = ResourceBuilder.CreateDefault()
            .AddService(serviceName: serviceName, serviceVersion: typeof(ObservabilitySetup).Assembly.GetName().Version?.ToString())
            .AddEnvironmentVariableDetector();

        builder.Logging.AddOpenTelemetry(options =>
        {
            options.IncludeScopes = true;
            options.IncludeFormattedMessage = true;
            options.ParseStateValues = true;
            options.SetResourceBuilder(resourceBuilder);
            options.AddOtlpExporter(otlp => otlp.Endpoint = endpoint);
        });

        builder.Services.AddOpenTelemetry()
            .ConfigureResource(resource => resource
                .AddService(serviceName: serviceName, serviceVersion: typeof(ObservabilitySetup).Assembly.GetName().Version?.ToString())
                .AddEnvironmentVariableDetector())
            .WithTracing(tracing => tracing
                .AddSource(ControllerTelemetry.ActivitySourceName)
                .AddAspNetCoreInstrumentation(options =>
                {
                    // StartsWithSegments matches whole path segments, so /health and /health/ready
                    // are not traced but /healthz still is.
                    options.Filter = httpContext => !httpContext.Request.Path.StartsWithSegments("/health");
                })
                .AddHttpClientInstrumentation()
                .AddOtlpExporter(otlp => otlp.Endpoint = endpoint))
            .WithMetrics(metrics => metrics
                .AddMeter(ControllerTelemetry.MeterName)
                .AddRuntimeInstrumentation()
                .AddAspNetCoreInstrumentation()
                .AddHttpClientInstrumentation()
                .AddOtlpExporter(otlp => otlp.Endpoint = endpoint));

        return builder;
    }

    /// <summary>
    /// Returns null when the endpoint setting is missing, blank or not an absolute URI; for
    /// example, a value such as collector:4317 with no scheme turns all telemetry off rather than
    /// failing at startup.
    /// </summary>
    private static Uri? ResolveOtlpEndpoint(IConfiguration configuration)
    {
        var raw = configuration["OTEL_EXPORTER_OTLP_ENDPOINT"];
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : null;
    }
}
