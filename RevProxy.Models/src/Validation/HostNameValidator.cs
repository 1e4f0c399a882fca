using System;
using System.Globalization;

namespace RevProxy.Models.Validation;

/// <summary>
/// Validates a site hostname.
///
/// Accepted forms:
///   - exact host: <c>example.com</c> or <c>mail.example.com</c>
///   - bounded wildcard: <c>*.example.com</c> — wildcard in the leftmost label
///     only, with a base domain of at least two labels (so <c>*.com</c> and
///     <c>*.</c> are rejected).
///
/// Rejected forms:
///   - whitespace or empty input
///   - wildcard outside the leftmost label (<c>a.*.example.com</c>,
///     <c>exa*le.com</c>)
///   - single-label base domains such as <c>*.com</c>
///   - raw IP literals — sites are DNS names
///   - <c>*</c> alone
/// </summary>
public static class HostNameValidator
{
    /// <summary>
    /// Shared across calls; STD3 rules reject underscores and other non-LDH characters, so those
    /// hosts fail in GetAscii rather than passing through.
    /// </summary>
    private static readonly IdnMapping Idn = new()
    {
        AllowUnassigned = false,
        UseStd3AsciiRules = true
    };

    /// <summary>
    /// Normalizes a hostname to a canonical form. The canonical form is the
    /// ASCII / ToASCII representation with an ASCII-only prefix for the
    /// optional wildcard, and every label is lowercased.
    ///
    /// Returns false with a non-empty <paramref name="error"/> when the input
    /// is rejected.
    /// </summary>
    public static bool TryNormalize(string raw, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Hostname is empty.";
            return false;
        }

        // A trailing root dot is stripped, so "example.com." and "example.com" normalize alike;
        // input of only dots ends up empty here.
        var trimmed = raw.Trim().TrimEnd('.');
        if (trimmed.Length == 0)
        {
            error = "Hostname is empty.";
            return false;
        }

        const string prefix = "*.";
        var prefixPresent = trimmed.StartsWith(prefix, StringComparison.Ordinal);
        // Only the exact "*." prefix is split off; a lone "*" or "*x.com" keeps its star in the
        // body and is rejected just below.
        var body = prefixPresent ? trimmed.Substring(prefix.Length) : trimmed;

        if (body.Length == 0)
        {
            error = "Wildcard must be followed by a domain (e.g. '*.example.com').";
            return false;
        }

        if (body.Contains('*'))
        {
            error = $"Hostname '{raw}' has a wildcard outside the leftmost label.";
            return false;
        }

        // Reject raw IP literals both before and after IDN mapping.
        var unicodeType = Uri.CheckHostName(body);
        if (unicodeType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            error = $"Hostname '{raw}' is an IP literal; sites must use DNS names.";
            return false;
        }

        string asciiBody;
        try
        {
            // Lowercasing after punycode conversion keeps the canonical form stable for
            // case-different inputs, e.g. "Mail.Example.COM" becomes "mail.example.com".
            asciiBody = Idn.GetAscii(body).ToLowerInvariant();
        }
        catch (ArgumentException ex)
        {
            error = $"Hostname '{raw}' is not a valid DNS name: {ex.Message}";
            return false;
        }

        var asciiType = Uri.CheckHostName(asciiBody);
        if (asciiType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            error = $"Hostname '{raw}' is an IP literal; sites must use DNS names.";
            return false;
        }
        // Anything that maps but is still not a DNS name, such as a basic or unknown host type,
        // stops here.
        if (asciiType != UriHostNameType.Dns)
        {
            error = $"Hostname '{raw}' is not a valid DNS name.";
            return false;
        }

        // Applied after the wildcard split, so "*.com" fails because its body "com" has no dot,
        // which bounds wildcards to two-label bases.
        if (!asciiBody.Contains('.'))
        {
            error = $"Hostname '{raw}' must contain at least two labels (e.g. 'example.com').";
            return false;
        }

        normalized = (prefixPresent ? prefix : string.Empty) + asciiBody;
        return true;
    }

    /// <summary>
    /// When true, the hostname is a wildcard with a base domain that is
    /// structurally bounded (<c>*.example.com</c>, never <c>*.com</c>).
    /// </summary>
    public static bool IsBoundedWildcard(string hostname)
    {
        if (string.IsNullOrEmpty(hostname) || !hostname.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // No trimming or IDN mapping here; callers are expected to pass a value already produced
        // by TryNormalize.
        var body = hostname.Substring(2);
        return body.Length > 0
            && body.Contains('.')
            && !body.Contains('*')
            && Uri.CheckHostName(body) == UriHostNameType.Dns;
    }
}
