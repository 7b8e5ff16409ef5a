using System.Text.RegularExpressions;

namespace SoltaLor.Services;

/// <summary>
/// The versioned patch manifest: a [Manifest] section naming its format and the latest client
/// version, then one section per source version with the step to the next one.
/// <code>
/// [Manifest]
/// Format=versioned-1
/// LatestVersion=1.0.0.3.en
/// [1.0.0.2.en]
/// Version=1.0.0.3.en
/// DownloadFile=patch_1.0.0.2.en_1.0.0.3.en.exe
/// MD5=0123456789abcdef0123456789abcdef
/// </code>
/// Content that carries the [Manifest] section but breaks any rule is refused as a whole.
/// </summary>
internal static class PatchManifestIntegrity
{
    private const string ManifestSection = "Manifest";
    private const string FormatName = "versioned-1";
    private static readonly Regex SectionPattern = new(@"^\[(?<name>[^\]]+)\]$", RegexOptions.Compiled);
    private static readonly Regex VersionPattern = new(@"^\d+\.\d+\.\d+\.\d+\.[A-Za-z]+$", RegexOptions.Compiled);
    private static readonly Regex Md5Pattern = new(@"^[A-Fa-f0-9]{32}$", RegexOptions.Compiled);
    private static readonly Regex FileNamePattern = new(@"^patch_[0-9A-Za-z.]+_[0-9A-Za-z.]+(_[A-Za-z0-9._-]+)?\.exe$", RegexOptions.Compiled);

    internal sealed class VersionedPatchManifest
    {
        public required string LatestVersion { get; init; }
        public required Dictionary<string, (string Version, string FileName, string MD5)> Patches { get; init; }
    }

    /// <summary>
    /// Only a line that is exactly [Manifest] after trimming, in any case, counts. Lines starting
    /// with # or ; are dropped first, so a commented-out header does not count.
    /// </summary>
    internal static bool HasVersionedContractMarker(string content) =>
        !string.IsNullOrEmpty(content) &&
        ReadLines(content).Any(line => string.Equals(line, $"[{ManifestSection}]", StringComparison.OrdinalIgnoreCase));

    internal static bool TryParseVersionedContent(
        string content,
        out VersionedPatchManifest? manifest,
        out string? error)
    {
        // Every failure path leaves manifest null and sets error.
        manifest = null;
        if (!HasVersionedContractMarker(content))
        {
            error = "no [Manifest] section";
            return false;
        }

        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        foreach (var line in ReadLines(content))
        {
            var section = SectionPattern.Match(line);
            if (section.Success)
            {
                var name = section.Groups["name"].Value.Trim();
                if (sections.ContainsKey(name))
                {
                    error = $"section [{name}] appears twice";
                    return false;
                }

                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[name] = current;
                continue;
            }

            var separator = line.IndexOf('=');
            // A key line before the first section header, or one with no '=' or nothing before it,
            // rejects the whole content.
            if (current == null || separator <= 0)
            {
                error = $"unexpected line '{line}'";
                return false;
            }

            // A key repeated inside one section keeps its last value, and keys compare
            // case-insensitively.
            current[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        // This lookup cannot miss, because the marker check above guarantees a [Manifest] line and
        // section names compare case-insensitively.
        var header = sections[ManifestSection];
        if (!header.TryGetValue("Format", out var format) || !string.Equals(format, FormatName, StringComparison.OrdinalIgnoreCase))
        {
            error = $"unsupported format '{format}'";
            return false;
        }

        if (!header.TryGetValue("LatestVersion", out var latest) || !VersionPattern.IsMatch(latest))
        {
            error = "LatestVersion missing or malformed";
            return false;
        }

        var patches = new Dictionary<string, (string Version, string FileName, string MD5)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (source, values) in sections.Where(pair => !string.Equals(pair.Key, ManifestSection, StringComparison.OrdinalIgnoreCase)))
        {
            // Versions here may end in any run of letters, such as .en or .de.
            if (!VersionPattern.IsMatch(source) ||
                !values.TryGetValue("Version", out var target) || !VersionPattern.IsMatch(target) ||
                !values.TryGetValue("DownloadFile", out var fileName) || !FileNamePattern.IsMatch(fileName) ||
                !values.TryGetValue("MD5", out var md5) || !Md5Pattern.IsMatch(md5))
            {
                error = $"patch section [{source}] is incomplete or malformed";
                return false;
            }

            patches[source] = (target, fileName, md5);
        }

        // Every step must lead, without a loop, to the latest version.
        foreach (var start in patches.Keys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var version = start;
            // Versions are compared as text ignoring case, not as numbers. With the sample above,
            // 1.0.0.2.en reaches 1.0.0.3.en in one step.
            while (!string.Equals(version, latest, StringComparison.OrdinalIgnoreCase))
            {
                if (!seen.Add(version) || !patches.TryGetValue(version, out var step))
                {
                    error = $"the chain from {start} does not reach {latest}";
                    return false;
                }

                version = step.Version;
            }
        }

        manifest = new VersionedPatchManifest { LatestVersion = latest, Patches = patches };
        error = null;
        return true;
    }

    private static IEnumerable<string> ReadLines(string content) =>
        content.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#') && !line.StartsWith(';'));
}
