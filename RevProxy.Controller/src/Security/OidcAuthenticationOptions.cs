/*
 * Holds the OIDC settings read from the Authentication:Oidc section. Authority, Audience and
 * WebUiClientId stay null unless configuration sets them.
 */
using Microsoft.Extensions.Options;

namespace RevProxy.Controller.Security;

public sealed class OidcAuthenticationOptions
{
    public const string SectionName = "Authentication:Oidc";

    public string Authority { get; init; } = null!;

    public string Audience { get; init; } = null!;

    public string WebUiClientId { get; init; } = null!;

    public bool RequireHttpsMetadata { get; init; } = true;

    public string NameClaimType { get; init; } = "preferred_username";

    public string RoleClaimType { get; init; } = "roles";

    /// <summary>
    /// Defaults to an empty array, so an unset value gives no scopes instead of null.
    /// </summary>
    public string[] WebUiScopes { get; init; } = [];
}
