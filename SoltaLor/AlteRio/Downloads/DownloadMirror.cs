/*
 * Holds one download source: provider, display name and a base URI that the constructor normalizes
 * through DownloadMirrorCatalog.ValidateBaseUri, which throws on invalid bases.
 */
using System;

namespace AlteRio.Downloads;

internal sealed class DownloadMirror
{
    internal DownloadMirror(DownloadProvider provider, string name, Uri baseUri)
    {
        Provider = provider;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        BaseUri = DownloadMirrorCatalog.ValidateBaseUri(baseUri);
    }

    internal DownloadProvider Provider { get; }
    internal string Name { get; }
    internal Uri BaseUri { get; }
}
