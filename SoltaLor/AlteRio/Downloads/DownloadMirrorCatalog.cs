/*
 * Turns a content root and a relative path into an ordered list of HTTPS download URIs across
 * three known hosts, and checks that responses came back from where they were requested.
 * GetMirrors picks the host order from preferredMode, and GetMirrorsForConfiguredBase uses that
 * list only when the configured base is exactly a known mirror base; otherwise it returns a single
 * Custom mirror. BuildCandidates then drops repeated hosts and calls BuildUri for each mirror.
 * BuildUri sanitizes the path through EscapeRelativePath and rebuilds the base's query with an
 * optional v parameter. The response checks compare scheme, host and port, and, for whole URIs,
 * the escaped path and query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlteRio.Downloads;

/// <summary>
/// Pairs a mirror with the full URI built for it; both are required, and ProviderName reports the
/// mirror's display name, such as "AWS" or "Custom".
/// </summary>
internal sealed class DownloadRequestCandidate
{
    internal DownloadRequestCandidate(DownloadMirror mirror, Uri uri)
    {
        Mirror = mirror ?? throw new ArgumentNullException(nameof(mirror));
        Uri = uri ?? throw new ArgumentNullException(nameof(uri));
    }

    internal DownloadMirror Mirror { get; }
    internal Uri Uri { get; }
    internal string ProviderName => Mirror.Name;
}

internal static class DownloadMirrorCatalog
{
    /// <summary>
    /// Host names that TryGetKnownProvider matches case-insensitively and that CreateKnownMirror
    /// puts into known base URIs.
    /// </summary>
    internal const string AwsHost = "aws-download.launcher-host.example";
    internal const string BunnyHost = "cdn-download.launcher-host.example";
    internal const string OriginHost = "download.launcher-host.example";

    /// <summary>
    /// Returns the three known mirrors for root in fallback order: mode 1 starts with Origin, mode
    /// 2 with BunnyCdn, and any other value, including the default 0, with AwsCloudFront. An
    /// unknown root makes CreateKnownMirror throw ArgumentOutOfRangeException.
    /// </summary>
    internal static IReadOnlyList<DownloadMirror> GetMirrors(
        DownloadContentRoot root,
        int preferredMode = 0)
    {
        var order = preferredMode switch
        {
            1 => new[] { DownloadProvider.Origin, DownloadProvider.AwsCloudFront, DownloadProvider.BunnyCdn },
            2 => new[] { DownloadProvider.BunnyCdn, DownloadProvider.AwsCloudFront, DownloadProvider.Origin },
            _ => new[] { DownloadProvider.AwsCloudFront, DownloadProvider.BunnyCdn, DownloadProvider.Origin }
        };
        return order.Select(provider => CreateKnownMirror(provider, root)).ToArray();
    }

    internal static IReadOnlyList<DownloadMirror> GetMirrorsForConfiguredBase(
        Uri configuredBase,
        DownloadContentRoot root,
        int preferredMode = 0)
    {
        // Throws ArgumentException for a base that is not absolute HTTPS or that carries user info
        // or a fragment; otherwise the path gains a trailing slash.
        var validatedBase = ValidateBaseUri(configuredBase);
        if (!TryGetKnownProvider(validatedBase, out var provider) ||
            !IsKnownMirrorBase(validatedBase, provider, root))
        {
            return new[] { new DownloadMirror(DownloadProvider.Custom, "Custom", validatedBase) };
        }

        return GetMirrors(root, preferredMode);
    }

    internal static IReadOnlyList<DownloadRequestCandidate> BuildCandidates(
        DownloadContentRoot root,
        string relativePath,
        string version = "",
        int preferredMode = 0)
    {
        return BuildCandidates(GetMirrors(root, preferredMode), relativePath, version);
    }

    internal static IReadOnlyList<DownloadRequestCandidate> BuildCandidatesForConfiguredBase(
        Uri configuredBase,
        DownloadContentRoot root,
        string relativePath,
        string version = "",
        int preferredMode = 0)
    {
        return BuildCandidates(
            GetMirrorsForConfiguredBase(configuredBase, root, preferredMode),
            relativePath,
            version);
    }

    /// <summary>
    /// GroupBy keeps groups in order of first appearance, so taking each group's first mirror
    /// removes repeated hosts, compared case-insensitively, while keeping the preference order.
    /// </summary>
    private static IReadOnlyList<DownloadRequestCandidate> BuildCandidates(
        IEnumerable<DownloadMirror> mirrors,
        string relativePath,
        string version)
    {
        return mirrors
            .GroupBy(mirror => mirror.BaseUri.Host, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(mirror => new DownloadRequestCandidate(
                mirror,
                BuildUri(mirror, relativePath, version)))
            .ToArray();
    }

    internal static Uri BuildUri(DownloadMirror mirror, string relativePath, string version = "")
    {
        if (mirror == null)
        {
            throw new ArgumentNullException(nameof(mirror));
        }

        // Throws ArgumentException for paths that could leave the base or add a query or fragment;
        // see EscapeRelativePath.
        var safeRelativePath = EscapeRelativePath(relativePath);
        // The base path ends with a slash after ValidateBaseUri, so the relative path is appended
        // instead of replacing its last segment; resolving drops the base query, which is why it
        // is parsed again below.
        var uriBuilder = new UriBuilder(new Uri(mirror.BaseUri, safeRelativePath));
        var query = ParseQuery(mirror.BaseUri.Query);
        // Any v from the base is removed so the result never carries two, and a blank version
        // leaves no v at all.
        query.RemoveAll(pair => pair.Key.Equals("v", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(version))
        {
            query.Add(new(
                "v",
                version.Trim()));
        }

        // Pairs are escaped again one by one, so a base pair with no '=', such as flag, comes back
        // as flag=; an empty list yields no query.
        uriBuilder.Query = string.Join("&", query.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
        uriBuilder.Fragment = string.Empty;
        return uriBuilder.Uri;
    }

    /// <summary>
    /// Each call puts a fresh GUID into v, so no two uncached URIs for the same mirror and path are
    /// equal.
    /// </summary>
    internal static DownloadRequestCandidate BuildUncachedCandidate(
        DownloadMirror mirror,
        string relativePath)
    {
        return new DownloadRequestCandidate(
            mirror,
            BuildUri(mirror, relativePath, "nocache" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// True only for an HTTPS response on the mirror base's host, compared case-insensitively, and
    /// on the same port; path and query are not checked here, and a null mirror or response gives
    /// false.
    /// </summary>
    internal static bool IsExpectedResponseHost(DownloadMirror mirror, Uri responseUri)
    {
        return mirror != null &&
            responseUri != null &&
            responseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            responseUri.Host.Equals(mirror.BaseUri.Host, StringComparison.OrdinalIgnoreCase) &&
            responseUri.Port == mirror.BaseUri.Port;
    }

    /// <summary>
    /// Adds to the host check that the response's escaped path and query equal the request's
    /// exactly, so a redirect to another file on the same host fails.
    /// </summary>
    internal static bool IsExpectedResponseUri(
        DownloadMirror mirror,
        Uri requestedUri,
        Uri responseUri)
    {
        return IsExpectedResponseHost(mirror, responseUri) &&
            IsSameRequestUri(requestedUri, responseUri);
    }

    /// <summary>
    /// Requires both URIs to be absolute HTTPS with the same host and port; the fragment is not
    /// compared, and path and query compare ordinally, so a difference in path case counts as a
    /// mismatch.
    /// </summary>
    internal static bool IsSameRequestUri(Uri requestedUri, Uri responseUri)
    {
        if (requestedUri == null ||
            responseUri == null ||
            !requestedUri.IsAbsoluteUri ||
            !responseUri.IsAbsoluteUri ||
            !requestedUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !responseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !requestedUri.Host.Equals(responseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            requestedUri.Port != responseUri.Port)
        {
            return false;
        }

        var requestedPathAndQuery = requestedUri.GetComponents(
            UriComponents.PathAndQuery,
            UriFormat.UriEscaped);
        var responsePathAndQuery = responseUri.GetComponents(
            UriComponents.PathAndQuery,
            UriFormat.UriEscaped);
        return string.Equals(requestedPathAndQuery, responsePathAndQuery, StringComparison.Ordinal);
    }

    private static bool IsKnownMirrorBase(
        Uri configuredBase,
        DownloadProvider provider,
        DownloadContentRoot root)
    {
        var known = CreateKnownMirror(provider, root);
        return IsSameRequestUri(known.BaseUri, configuredBase);
    }

    /// <summary>
    /// Matches by host alone, ignoring scheme, port and path; when it returns false the out value
    /// is Custom.
    /// </summary>
    internal static bool TryGetKnownProvider(Uri uri, out DownloadProvider provider)
    {
        provider = DownloadProvider.Custom;
        if (uri == null)
        {
            return false;
        }

        if (uri.Host.Equals(AwsHost, StringComparison.OrdinalIgnoreCase))
        {
            provider = DownloadProvider.AwsCloudFront;
            return true;
        }

        if (uri.Host.Equals(BunnyHost, StringComparison.OrdinalIgnoreCase))
        {
            provider = DownloadProvider.BunnyCdn;
            return true;
        }

        if (uri.Host.Equals(OriginHost, StringComparison.OrdinalIgnoreCase))
        {
            provider = DownloadProvider.Origin;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike GetMirrorsForConfiguredBase, this returns false instead of throwing:
    /// ArgumentException from validation and ArgumentOutOfRangeException from an unknown root, a
    /// subclass of it, are both caught.
    /// </summary>
    internal static bool IsKnownProductionBase(Uri configuredBase, DownloadContentRoot root)
    {
        if (configuredBase == null ||
            !TryGetKnownProvider(configuredBase, out var provider))
        {
            return false;
        }

        try
        {
            return IsKnownMirrorBase(ValidateBaseUri(configuredBase), provider, root);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    internal static Uri ValidateBaseUri(Uri baseUri)
    {
        if (baseUri == null ||
            !baseUri.IsAbsoluteUri ||
            !baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(baseUri.UserInfo) ||
            !string.IsNullOrEmpty(baseUri.Fragment))
        {
            throw new ArgumentException("Download mirror base URI must be an absolute HTTPS URI without user information or a fragment.", nameof(baseUri));
        }

        var builder = new UriBuilder(baseUri)
        {
            Path = baseUri.AbsolutePath.EndsWith("/", StringComparison.Ordinal)
                ? baseUri.AbsolutePath
                : baseUri.AbsolutePath + "/",
            Fragment = string.Empty
        };
        return builder.Uri;
    }

    private static DownloadMirror CreateKnownMirror(
        DownloadProvider provider,
        DownloadContentRoot root)
    {
        // Custom has no host and throws here; GetMirrors only passes the three known providers.
        var host = provider switch
        {
            DownloadProvider.AwsCloudFront => AwsHost,
            DownloadProvider.BunnyCdn => BunnyHost,
            DownloadProvider.Origin => OriginHost,
            _ => throw new ArgumentOutOfRangeException(nameof(provider))
        };
        var path = root switch
        {
            DownloadContentRoot.Client => "client/",
            DownloadContentRoot.Patch => "patch/",
            DownloadContentRoot.Launcher => "launcher/",
            DownloadContentRoot.LauncherBeta => "launcher-beta/",
            _ => throw new ArgumentOutOfRangeException(nameof(root))
        };
        return new DownloadMirror(
            provider,
            GetProviderName(provider),
            new Uri("https://" + host + "/" + path, UriKind.Absolute));
    }

    private static string GetProviderName(DownloadProvider provider)
    {
        return provider switch
        {
            DownloadProvider.AwsCloudFront => "AWS",
            DownloadProvider.BunnyCdn => "BunnyCDN",
            DownloadProvider.Origin => "Origin",
            _ => "Custom"
        };
    }

    /// <summary>
    /// Backslashes become slashes before the checks. Each segment is then unescaped and rejected if
    /// it is empty, "." or "..", or if it hides a separator, so "a//b", "a/%2e%2e/b" and "a%2Fb"
    /// all throw. Accepted segments are escaped again with EscapeDataString.
    /// </summary>
    private static string EscapeRelativePath(string relativePath)
    {
        var normalized = (relativePath ?? string.Empty).Trim().Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.StartsWith("/", StringComparison.Ordinal) ||
            normalized.Contains(":") ||
            normalized.Contains("?") ||
            normalized.Contains("#"))
        {
            throw new ArgumentException("Download path must be a non-empty relative path.", nameof(relativePath));
        }

        var segments = normalized.Split('/');
        var safeSegments = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            // Checking the unescaped form stops encoded characters such as %3A from getting past
            // the raw ':' test above.
            var unescaped = Uri.UnescapeDataString(segment);
            if (string.IsNullOrWhiteSpace(unescaped) ||
                unescaped == "." ||
                unescaped == ".." ||
                unescaped.IndexOfAny(new[] { '/', '\\', ':', '?', '#' }) >= 0)
            {
                throw new ArgumentException("Download path contains an unsafe segment.", nameof(relativePath));
            }
            safeSegments.Add(unescaped);
        }
        return string.Join("/", safeSegments.Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Splits on '&amp;', skips blank parts, and splits each part on the first '=' only, so a=b=c
    /// gives name a and value b=c; names and values are unescaped.
    /// </summary>
    private static List<KeyValuePair<string, string>> ParseQuery(string query)
    {
        var result = new List<KeyValuePair<string, string>>();
        var raw = (query ?? string.Empty).TrimStart('?');
        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        foreach (var part in raw.Split('&'))
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                continue;
            }

            var pieces = part.Split(new[] { '=' }, 2);
            var name = Uri.UnescapeDataString(pieces[0]);
            var value = pieces.Length == 2 ? Uri.UnescapeDataString(pieces[1]) : string.Empty;
            result.Add(new(name, value));
        }
        return result;
    }
}
