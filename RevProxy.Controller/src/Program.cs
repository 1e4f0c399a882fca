/*
 * Starts the controller. It registers data access, authentication, realtime hubs, background
 * services and options, then builds the app, applies both database migrations, loads the worker CA
 * and serves controllers, a health endpoint and two SignalR hubs. Callers authenticate either with
 * an OIDC bearer token or with a client certificate checked against the controller's own CA. The
 * role policies nest, so higher roles pass lower checks. The CA is loaded before the first request
 * because the certificate options copy its chain when they are first built.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RevProxy.Controller.Data;
using RevProxy.Controller.Data.Telemetry;
using RevProxy.Controller.Observability;
using RevProxy.Controller.Realtime;
using RevProxy.Controller.Security;
using RevProxy.Controller.Services;
using RevProxy.Controller.Services.Acme;
using RevProxy.Controller.Services.Observability;
using RevProxy.Controller.Services.Telemetry;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

// Workers present client certificates on the HTTPS port; browsers and token callers present none.
// WorkerCertificateValidator alone decides whether a presented certificate is trusted.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
{
    // AllowCertificate makes a client certificate optional, so browsers connect without one.
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    // Accepting every certificate here keeps the TLS handshake from failing on an issuer the
    // platform store does not know; trust is decided later by the certificate authentication
    // scheme.
    https.ClientCertificateValidation = (_, _, _) => true;
}));

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
// Each context gets its own SQLite file from its own named connection string, resolved by
// SqliteConnectionString below.
builder.Services.AddDbContext<RevProxyDbContext>(options => options.UseSqlite(SqliteConnectionString("RevProxy")));
builder.Services.AddDbContext<TelemetryDbContext>(options => options.UseSqlite(SqliteConnectionString("Telemetry")));
builder.Services.AddScoped<ICurrentUserContext, HttpCurrentUserContext>();
builder.Services.AddScoped<INotificationPublisher, OutboxNotificationPublisher>();
builder.Services.AddSingleton<IHintTransport, SignalRHintTransport>();
builder.Services.AddHostedService<OutboxProcessor>();
builder.Services.AddSingleton<AccessLogSubscriptionRegistry>();
builder.Services.AddSingleton<AccessLogBroadcaster>();
builder.Services.AddSingleton<CertificateAuthorityService>();
builder.Services.AddSingleton<WorkerCertificateValidator>();
builder.Services.AddSingleton<WorkerCertificateRevocationCache>();
// Both registrations forward to the single registered instance, so code using the interface and
// the hosted service share one cache. A plain AddSingleton with interface and type would build a
// second instance.
builder.Services.AddSingleton<IWorkerCertificateRevocationCache>(services => services.GetRequiredService<WorkerCertificateRevocationCache>());
builder.Services.AddHostedService(services => services.GetRequiredService<WorkerCertificateRevocationCache>());
// Services that take a TimeProvider, such as the CA service and the outbox processor, read
// wall-clock time through this instance.
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<IClaimsTransformation, RoleMappingClaimsTransformation>();

builder.Services.Configure<OidcAuthenticationOptions>(configuration.GetSection(OidcAuthenticationOptions.SectionName));
builder.Services.Configure<RoleMappingOptions>(configuration.GetSection(RoleMappingOptions.SectionName));
builder.Services.Configure<PlatformBootstrapOptions>(configuration.GetSection(PlatformBootstrapOptions.SectionName));
builder.Services.Configure<CertificateAuthorityOptions>(configuration.GetSection(CertificateAuthorityOptions.SectionName));
builder.Services.Configure<TelemetryRetentionOptions>(configuration.GetSection(TelemetryRetentionOptions.SectionName));
builder.Services.Configure<AcmeOptions>(configuration.GetSection(AcmeOptions.SectionName));
builder.Services.Configure<AcmeRenewalOptions>(configuration.GetSection(AcmeRenewalOptions.SectionName));
builder.Services.Configure<OutboxProcessorOptions>(configuration.GetSection("OutboxProcessor"));

// The default base address is used when Otlp:RelayBaseAddress is not set.
builder.Services.AddHttpClient("otelcol-relay", client =>
    client.BaseAddress = new Uri(configuration["Otlp:RelayBaseAddress"] ?? "http://127.0.0.1:4318/"));
builder.Services.AddHealthChecks()
    .AddCheck<DatabaseHealthCheck>("database")
    .AddCheck<CertificateAuthorityHealthCheck>("worker-ca");
builder.Services.AddRevProxyRateLimiting(configuration);
builder.AddRevProxyObservability();
builder.Services.AddSignalR(options => options.AddFilter<CurrentUserHubFilter>());

// The options are bound once, here, so the JWT handler keeps the values present at startup; a
// missing section yields the defaults.
var oidc = configuration.GetSection(OidcAuthenticationOptions.SectionName).Get<OidcAuthenticationOptions>() ?? new OidcAuthenticationOptions();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.Authority = oidc.Authority;
        options.Audience = oidc.Audience;
        options.RequireHttpsMetadata = oidc.RequireHttpsMetadata;
        options.TokenValidationParameters.NameClaimType = oidc.NameClaimType;
        options.TokenValidationParameters.RoleClaimType = oidc.RoleClaimType;
        // A browser's SignalR client sends its token as the access_token query value.
        options.Events = new JwtBearerEvents
        {
            OnMessageReceived = context =>
            {
                if (context.Request.Path.StartsWithSegments("/hubs"))
                {
                    // The ??= keeps any token already read from the Authorization header. The
                    // query value is only looked at for paths under /hubs.
                    context.Token ??= context.Request.Query["access_token"];
                }

                return Task.CompletedTask;
            }
        };
    })
    .AddCertificate(options =>
    {
        // All admits self-signed as well as chained certificates; the CustomRootTrust mode below
        // is what limits trust to the worker CA.
        options.AllowedCertificateTypes = CertificateTypes.All;
        // No CRL or OCSP lookup is made while the chain is built.
        options.RevocationMode = X509RevocationMode.NoCheck;
        options.Events = new CertificateAuthenticationEvents
        {
            OnCertificateValidated = context =>
                context.HttpContext.RequestServices.GetRequiredService<WorkerCertificateValidator>().ValidateAsync(context)
        };
    });
// The handler's own chain check trusts the worker CA, which is loaded before the first request.
builder.Services.AddOptions<CertificateAuthenticationOptions>(CertificateAuthenticationDefaults.AuthenticationScheme)
    .Configure<CertificateAuthorityService>((options, certificateAuthority) =>
    {
        // ToArray copies the chain when the options are first built. If the CA failed to load,
        // IssuingChainCerts is empty and nothing is added to the trust store.
        options.ChainTrustValidationMode = X509ChainTrustMode.CustomRootTrust;
        options.CustomTrustStore.AddRange(certificateAuthority.IssuingChainCerts.ToArray());
    });
// PlatformAdmin passes all three role policies, and Operator passes Operator and ReadOnlyViewer.
// The Worker policy authenticates only with the certificate scheme and needs the revproxy:workerId
// claim, so a bearer token alone never satisfies it.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("RevProxy.PlatformAdmin", policy => policy.RequireRole("RevProxy.PlatformAdmin"))
    .AddPolicy("RevProxy.Operator", policy => policy.RequireRole("RevProxy.Operator", "RevProxy.PlatformAdmin"))
    .AddPolicy("RevProxy.ReadOnlyViewer", policy => policy.RequireRole("RevProxy.ReadOnlyViewer", "RevProxy.Operator", "RevProxy.PlatformAdmin"))
    .AddPolicy("RevProxy.Worker", policy => policy
        .AddAuthenticationSchemes(CertificateAuthenticationDefaults.AuthenticationScheme)
        .RequireClaim("revproxy:workerId"));

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Both schemas are migrated before the app serves anything; a migration that throws stops
    // startup.
    scope.ServiceProvider.GetRequiredService<RevProxyDbContext>().Database.Migrate();
    scope.ServiceProvider.GetRequiredService<TelemetryDbContext>().Database.Migrate();
}

// Runs before the pipeline starts, so the certificate options above see the loaded chain. A load
// failure is logged inside the call, and startup goes on.
await app.Services.GetRequiredService<CertificateAuthorityService>().EnsureInitializedAsync(CancellationToken.None);

// The rate limiter comes first, so rejected requests skip authentication. Authentication must
// precede authorization so the policies see the principal.
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHealthChecks("/health");
app.MapHub<AccessLogStreamHub>("/hubs/access-log");
app.MapHub<ConfigNotificationsHub>("/hubs/config");
app.Run();

// A relative SQLite file lies under the content root.
string SqliteConnectionString(string name)
{
    var connection = new SqliteConnectionStringBuilder(configuration.GetConnectionString(name));
    // Path.Combine returns the second path when it is rooted, so an absolute DataSource is kept
    // unchanged. With a content root of /app, "telemetry.db" becomes /app/telemetry.db.
    connection.DataSource = Path.Combine(builder.Environment.ContentRootPath, connection.DataSource);
    return connection.ToString();
}
