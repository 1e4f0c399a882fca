// Stand-in for the services the controller uses but does not contain: the OIDC sign-in service
// (identity provider) here, and the OpenTelemetry collector in OtlpCollectorStandIn.cs. It is not
// the real identity provider: it signs a token for whatever subject and roles it is asked for.
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var issuer = app.Configuration["SignIn:Issuer"] ?? "http://127.0.0.1:5090";
var audience = app.Configuration["SignIn:Audience"] ?? "revproxy-api";
// A new signing key each start; the controller fetches it from /jwks.
var rsa = RSA.Create(2048);
var signingKey = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };

app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = issuer,
    ["jwks_uri"] = issuer + "/jwks",
    ["token_endpoint"] = issuer + "/token",
    ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 },
}));

app.MapGet("/jwks", () =>
{
    var parameters = rsa.ExportParameters(includePrivateParameters: false);
    return Results.Json(new
    {
        keys = new[]
        {
            new Dictionary<string, string>
            {
                ["kty"] = "RSA",
                ["use"] = "sig",
                ["alg"] = SecurityAlgorithms.RsaSha256,
                ["kid"] = signingKey.KeyId,
                ["n"] = Base64UrlEncoder.Encode(parameters.Modulus),
                ["e"] = Base64UrlEncoder.Encode(parameters.Exponent),
            },
        },
    });
});

// Form fields: sub, name, email, roles (repeatable), revproxy_roles, org_id.
app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var claims = new Dictionary<string, object>
    {
        ["sub"] = form["sub"].FirstOrDefault() ?? "user",
        ["roles"] = form["roles"].Where(role => !string.IsNullOrEmpty(role)).ToArray(),
    };
    if (form["name"].FirstOrDefault() is { } name)
    {
        claims["name"] = name;
        claims["preferred_username"] = name;
    }

    foreach (var claim in new[] { "email", "revproxy_roles", "org_id" })
    {
        if (form[claim].FirstOrDefault() is { } value)
        {
            claims[claim] = value;
        }
    }

    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = issuer,
        Audience = audience,
        Claims = claims,
        Expires = DateTime.UtcNow.AddHours(1),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
    });
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapOtlpCollector();

app.Run();
