using System;

namespace RevProxy.Models.Validation;

/// <summary>
/// Validates and normalizes absolute origin URLs supplied by site operators.
///
/// Accepted forms: absolute <c>http</c> / <c>https</c> URIs without inline
/// credentials. Path and query are allowed and preserved.
///
/// Rejected forms: any other scheme (<c>file</c>, <c>ftp</c>, <c>gopher</c>,
/// <c>data</c>), inline user-info, or an invalid host. Loopback,
/// link-local, and RFC1918 destinations are allowed.
/// </summary>
public static class UrlValidator
{
    public static bool TryNormalize(string raw, out Uri normalized, out string error)
    {
        normalized = null;
        error = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "URL is empty.";
            return false;
        }

        Uri parsed;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out parsed))
        {
            error = $"URL '{raw}' is not a valid absolute URL.";
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            error = $"URL scheme '{parsed.Scheme}' is not allowed; use http or https.";
            return false;
        }

        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            error = "URL must not contain inline credentials (user:password@host).";
            return false;
        }

        // IdnHost is checked so Unicode hosts are judged by their punycode form; IP literals count
        // as valid here, unlike site hostnames.
        var hostType = Uri.CheckHostName(parsed.IdnHost);
        if (hostType == UriHostNameType.Unknown)
        {
            error = $"URL host '{parsed.Host}' is not a valid hostname or IP literal.";
            return false;
        }

        // Path and query carry over from the parsed Uri unchanged.
        var builder = new UriBuilder(parsed)
        {
            // Lower-case scheme + host (RFC 3986 §3.2.2) and drop the default
            // port so two URLs that differ only in default-port
            // representation compare equal.
            Scheme = parsed.Scheme.ToLowerInvariant(),
            Host = parsed.IdnHost
        };

        if (builder.Scheme == Uri.UriSchemeHttp && builder.Port == 80)
        {
            builder.Port = -1;
        }
        else if (builder.Scheme == Uri.UriSchemeHttps && builder.Port == 443)
        {
            builder.Port = -1;
        }

        if (string.IsNullOrEmpty(builder.Path))
        {
            builder.Path = "/";
        }

        normalized = builder.Uri;
        return true;
    }
}
