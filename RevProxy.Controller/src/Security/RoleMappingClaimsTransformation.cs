/*
 * Grants built-in role claims to an authenticated identity that holds any role listed in the
 * configured mapping. TransformAsync gathers the identity's role values once, then tries the
 * admin, operator and viewer mappings in turn. Each mapping is checked on its own, so one user can
 * gain several roles. Roles added here never join the gathered set, so a granted role cannot
 * trigger another mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace RevProxy.Controller.Security;

public sealed class RoleMappingClaimsTransformation : IClaimsTransformation
{
    private readonly IOptionsMonitor<RoleMappingOptions> _options;

    public RoleMappingClaimsTransformation(IOptionsMonitor<RoleMappingOptions> options)
    {
        _options = options;
    }

    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        // Anonymous principals, or principals whose identity is not a ClaimsIdentity, come back
        // untouched.
        if (principal.Identity is not ClaimsIdentity identity || !identity.IsAuthenticated)
        {
            return Task.FromResult(principal);
        }

        // Options are read on every call, so reloaded configuration takes effect on the next
        // transformation.
        var mapping = _options.CurrentValue;
        var roleClaimType = identity.RoleClaimType;
        // Roles from both the standard and the identity's own claim type are merged, and triggers
        // match them case-insensitively. Whether the built-in role is already held is checked
        // exactly, as IsInRole compares ordinally: "revproxy.operator" still earns "RevProxy.Operator".
        var existingRoles = identity
            .FindAll(ClaimTypes.Role)
            .Concat(identity.FindAll(roleClaimType))
            .Select(claim => claim.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        AddRoleIfMatched(
            identity,
            roleClaimType,
            existingRoles,
            mapping.Admin,
            "RevProxy.PlatformAdmin");

        AddRoleIfMatched(
            identity,
            roleClaimType,
            existingRoles,
            mapping.Operator,
            "RevProxy.Operator");

        AddRoleIfMatched(
            identity,
            roleClaimType,
            existingRoles,
            mapping.Viewer,
            "RevProxy.ReadOnlyViewer");

        return Task.FromResult(principal);
    }

    private static void AddRoleIfMatched(
        ClaimsIdentity identity,
        string roleClaimType,
        HashSet<string> existingRoles,
        IReadOnlyList<string> trigger,
        string roleToAdd)
    {
        // Skipping a role that is already present keeps repeated runs on the same principal from
        // stacking duplicate claims.
        if (identity.HasClaim(ClaimTypes.Role, roleToAdd) || identity.HasClaim(roleClaimType, roleToAdd))
        {
            return;
        }

        // The first matching trigger grants the role and the loop stops; an empty list grants
        // nothing. For example, with Operator set to ["ops","sre"], a user holding "SRE" gets one
        // RevProxy.Operator claim.
        foreach (var requiredRole in trigger)
        {
            if (!existingRoles.Contains(requiredRole))
            {
                continue;
            }

            identity.AddClaim(new Claim(ClaimTypes.Role, roleToAdd));
            // IsInRole checks the identity's RoleClaimType, so the role is also added under that
            // type unless the two types are the same.
            if (!string.Equals(roleClaimType, ClaimTypes.Role, StringComparison.Ordinal))
            {
                identity.AddClaim(new Claim(roleClaimType, roleToAdd));
            }

            break;
        }
    }
}
