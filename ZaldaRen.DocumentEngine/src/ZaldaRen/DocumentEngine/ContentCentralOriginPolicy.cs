using System;

namespace ZaldaRen.DocumentEngine
{
    internal static class ContentCentralOriginPolicy
    {
        internal static bool TryCreateAllowedOrigin(string value, out Uri origin)
        {
            origin = null;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri parsed))
                return false;
            if (parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                origin = parsed;
                return true;
            }
            // The raw-text checks run alongside the check on parsed.Host, so the written text and
            // the Uri parser's reading must both name a loopback host.
            if (!parsed.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || !HasPlainHttpPrefix(value)
                || !HasExactDirectLoopbackHost(value)
                || !IsLoopbackHostName(parsed.Host))
                return false;
            origin = parsed;
            return true;
        }

        /// <summary>
        /// Leading whitespace is tolerated, but a backslash anywhere in the value rejects it.
        /// </summary>
        private static bool HasPlainHttpPrefix(string value) =>
            value.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && value.IndexOf('\\') < 0;

        private static bool IsLoopbackHostName(string host) =>
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the authority straight from the text; it ends at the first '/', '?' or '#' after
        /// "://", or at the end of the string.
        /// </summary>
        private static bool HasExactDirectLoopbackHost(string value)
        {
            int separator = value.IndexOf("://", StringComparison.Ordinal);
            // A missing "://", or one at the very start of the string, leaves no scheme and fails.
            if (separator < 1)
                return false;
            int hostStart = separator + 3;
            int hostEnd = value.Length;
            for (int i = hostStart; i < value.Length; i++)
            {
                if (value[i] is '/' or '?' or '#')
                {
                    hostEnd = i;
                    break;
                }
            }
            ReadOnlySpan<char> authority = value.AsSpan(hostStart, hostEnd - hostStart);
            if (authority.IsEmpty || authority.IndexOf('@') >= 0)
                return false;
            ReadOnlySpan<char> host;
            // In the bracketed form, "[::1]:8080" gives close 4, an accepted suffix ":8080" and
            // host "[::1]". A bare trailing ':' is rejected.
            if (authority[0] == '[')
            {
                int close = authority.IndexOf(']');
                if (close < 0)
                    return false;
                var suffix = authority[(close + 1)..];
                if (!suffix.IsEmpty && (suffix[0] != ':' || suffix.Length == 1))
                    return false;
                host = authority[..(close + 1)];
            }
            else
            {
                int separatorOffset = authority.LastIndexOf(':');
                host = separatorOffset < 0 ? authority : authority[..separatorOffset];
                if (host.IndexOf(':') >= 0)
                    return false;
            }
            return host.Equals("localhost".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || host.SequenceEqual("127.0.0.1".AsSpan())
                || host.Equals("[::1]".AsSpan(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
