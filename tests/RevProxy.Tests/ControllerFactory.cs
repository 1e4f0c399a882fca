/*
 * Hosts the controller's Program in memory for tests. Settings point its two SQLite databases and
 * its worker CA directory at a temporary folder for each instance, and JWT validation is switched
 * to a fixed local key and issuer. CreateToken signs with that key, the client helpers attach the
 * token, and the Db helpers run work in a fresh scope and save afterwards. Settings and
 * TestServices must be set before the first use of Server or a client, because the host is built
 * at that point.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using RevProxy.Controller.Data;
using RevProxy.Controller.Data.Telemetry;

namespace RevProxy.Tests;

/// <summary>
/// The real Program over temporary SQLite files and a temporary worker CA directory. Tokens are
/// signed with a key handed to the JwtBearer options, so no sign-in server is needed.
/// </summary>
public sealed class ControllerFactory : WebApplicationFactory<Program>
{
    public const string Issuer = "https://issuer.test/";
    public const string Audience = "revproxy-api";
    /// <summary>
    /// Static, so every factory instance and every token from CreateToken share one key unless a
    /// caller passes another.
    /// </summary>
    public static readonly RsaSecurityKey SigningKey = new(RSA.Create(2048)) { KeyId = "test-key" };

    /// <summary>
    /// A fresh temporary folder per factory keeps tests from sharing database or CA files.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("revproxy-tests-").FullName;

    public Dictionary<string, string?> Settings { get; } = new()
    {
        ["RateLimiting:PermitsPerMinute"] = "0",
    };

    public Action<IServiceCollection>? TestServices { get; set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:RevProxy", $"Data Source={Path.Combine(Directory, "revproxy.db")}");
        builder.UseSetting("ConnectionStrings:Telemetry", $"Data Source={Path.Combine(Directory, "telemetry.db")}");
        builder.UseSetting("WorkerPki:CertificateAuthority:Directory", Path.Combine(Directory, "worker-ca"));
        builder.UseSetting("Authentication:Oidc:Authority", Issuer);
        builder.UseSetting("Authentication:Oidc:Audience", Audience);
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }

        builder.ConfigureTestServices(services =>
        {
            // PostConfigure runs after the app's own JwtBearer setup, so these values override
            // what configuration produced.
            services.PostConfigure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, options =>
            {
                // With no configuration manager, the handler takes the key and issuer from
                // TokenValidationParameters instead of fetching metadata from the authority URL.
                options.ConfigurationManager = null;
                options.TokenValidationParameters.IssuerSigningKey = SigningKey;
                options.TokenValidationParameters.ValidIssuer = Issuer;
            });
            // Runs last among these registrations, so a test's own services replace earlier ones.
            TestServices?.Invoke(services);
        });
    }

    public static string CreateToken(
        IEnumerable<string> roles,
        string? revproxyRoles = null,
        Guid? organizationId = null,
        SecurityKey? key = null,
        string audience = Audience)
    {
        // roles is always present, as an empty array when no roles are given.
        var claims = new Dictionary<string, object>
        {
            ["sub"] = "user-1",
            ["preferred_username"] = "alice",
            ["email"] = "alice@example.test",
            ["roles"] = roles.ToArray(),
        };
        if (revproxyRoles is not null)
        {
            claims["revproxy_roles"] = revproxyRoles;
        }

        if (organizationId is not null)
        {
            claims["org_id"] = organizationId.Value.ToString();
        }

        // A token signed with a key other than SigningKey fails this host's validation, because
        // only SigningKey is configured as an issuer signing key.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = audience,
            Claims = claims,
            Expires = DateTime.UtcNow.AddMinutes(10),
            SigningCredentials = new SigningCredentials(key ?? SigningKey, SecurityAlgorithms.RsaSha256),
        });
    }

    public HttpClient CreateClientAs(params string[] roles) => CreateClientWithToken(CreateToken(roles));

    public HttpClient CreateClientWithToken(string token)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Runs <paramref name="work"/> against the controller database as system work.
    /// </summary>
    public async Task<T> WithDbAsync<T>(Func<RevProxyDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<RevProxyDbContext>();
        // SaveChangesAsync runs after work returns, so changes that work leaves tracked are
        // persisted. The scope and its context are disposed on return.
        var result = await work(dbContext);
        await dbContext.SaveChangesAsync();
        return result;
    }

    public async Task<T> WithTelemetryAsync<T>(Func<TelemetryDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TelemetryDbContext>();
        var result = await work(dbContext);
        await dbContext.SaveChangesAsync();
        return result;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Base disposal stops the host first. Clearing the SQLite pools then closes pooled
        // connections that hold the database files open, so the folder can be deleted. An
        // IOException leaves the folder behind rather than failing the test.
        SqliteConnection.ClearAllPools();
        try
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
