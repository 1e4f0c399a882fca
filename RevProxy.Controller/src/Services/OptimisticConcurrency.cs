using System;
using System.Globalization;
using Microsoft.Extensions.Primitives;

namespace RevProxy.Controller.Services
{
    /// <summary>
    /// HTTP ETag/If-Match codec for the store's generation counter, the store-wide optimistic
    /// lock. Kept free of ASP.NET Core types so the wire shapes stay unit-testable without
    /// hosting a TestServer.
    /// </summary>
    public static class OptimisticConcurrency
    {
        /// <summary>Request header carrying the generation the client expects.</summary>
        public const string IfMatchHeader = "If-Match";

        /// <summary>
        /// Response header carrying the (new or current) generation. Always
        /// <c>"&lt;decimal&gt;"</c>, quotes included — one shape for single values.
        /// </summary>
        public const string ETagHeader = "ETag";

        /// <summary>
        /// Parses a (possibly quoted) If-Match value into the generation it names. Returns
        /// false for anything that is not a plain decimal generation — including lists,
        /// wildcards ("*") and weak validators, since none of those can name exactly one
        /// expected store generation.
        /// </summary>
        public static bool TryParseIfMatch(StringValues headerValues, out long expectedGeneration)
        {
            // The out value is zero on every false return, so callers must check the result rather
            // than treat zero as a requested generation.
            expectedGeneration = 0;
            if (StringValues.IsNullOrEmpty(headerValues))
            {
                return false;
            }

            // Only surrounding quotes and spaces are stripped, so a weak validator (W/"5"), a list
            // ("1", "2") or "*" leaves non-digits behind and fails the parse.
            string value = headerValues.ToString().Trim('"', ' ');
            // NumberStyles.Integer accepts a leading sign, so "-3" parses; comparing against the
            // store generation decides whether it matches.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedGeneration);
        }

        /// <summary>Formats a generation as the wire entity-tag, e.g. generation 42 => <c>"42"</c>.</summary>
        public static string FormatETag(long generation)
        {
            // Invariant culture keeps the digits free of group separators, so the tag round-trips
            // through TryParseIfMatch.
            return "\"" + generation.ToString(CultureInfo.InvariantCulture) + "\"";
        }
    }
}
