/*
 * Models launcher releases for the setup self-update flow. LauncherBuildIdentity orders builds by
 * version and then by a build number taken from a "+build" suffix. SetupRelease turns a dictionary
 * of release fields into a validated release, or null. SetupSelfUpdateStatus holds a state,
 * version strings and optional setup paths. A positive build number is read as DateTime ticks for
 * display and serves as the cache buster.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoltaLor.Views;
using System.Globalization;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SoltaLor.Services;

internal readonly record struct LauncherBuildIdentity(Version Version, long Build) : IComparable<LauncherBuildIdentity>
{
    public int CompareTo(LauncherBuildIdentity other)
    {
        int versionComparison = Version.CompareTo(other.Version);
        // When versions tie, Build decides, so 1.2.0 build 5 sorts after 1.2.0 build 3, and a
        // missing build of 0 sorts before any positive stamp.
        return versionComparison != 0 ? versionComparison : Build.CompareTo(other.Build);
    }

    public override string ToString() => Version.ToString();
    internal string ToLogString() => Build > 0 ? $"{Version} (build {Build})" : Version.ToString();

    // An exact version collision is disambiguated by the CI build timestamp, shown next to the version.
    internal string ToDisplayString(LauncherBuildIdentity other)
    {
        // Build is read as DateTime ticks only when both versions match and the value fits
        // DateTime's range, since new DateTime would throw otherwise.
        if (!Version.Equals(other.Version)
            || Build <= 0
            || Build > DateTime.MaxValue.Ticks)
        {
            return Version.ToString();
        }

        return $"{Version} ({new DateTime(Build).ToString("g", CultureInfo.CurrentCulture)})";
    }

    internal static bool TryParse(
        string? fileVersion,
        string? productVersion,
        out LauncherBuildIdentity identity)
    {
        identity = default;
        // A file version that does not parse fails the whole identity, while a bad or missing
        // build stamp only leaves Build at 0.
        if (!Version.TryParse((fileVersion ?? string.Empty).Trim(), out Version? version))
        {
            return false;
        }

        // The CI build stamp is parsed independently of the local culture.
        long build = 0;
        // For "1.4.2+build638400000000000000" the group captures the digits. NumberStyles.None
        // rejects signs and separators, and an overflowing value makes TryParse leave build at 0.
        Match match = Regex.Match(productVersion ?? string.Empty, @"\+build(\d+)");
        if (match.Success)
        {
            long.TryParse(
                match.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out build);
        }

        identity = new LauncherBuildIdentity(version, build);
        return true;
    }
}

internal sealed class SetupRelease
{
    // Releases without an explicit `filename=` keep downloading the asset with this fixed name.
    internal const string DefaultFileName = "DraviLix.exe";

    internal SetupRelease(
        LauncherBuildIdentity identity,
        string md5,
        string fileName,
        Version? minimumSetupVersion,
        bool isRollback = false)
    {
        Identity = identity;
        Md5 = md5;
        FileName = fileName;
        MinimumSetupVersion = minimumSetupVersion;
        IsRollback = isRollback;
    }

    internal LauncherBuildIdentity Identity { get; }
    internal string Md5 { get; }
    internal string FileName { get; }
    internal Version? MinimumSetupVersion { get; }
    internal bool IsRollback { get; }

    // The marketed version is shared by every build of that version. The build timestamp is unique for
    // the CI artifacts and therefore keeps cache revalidation precise.
    internal string CacheBuster => Identity.Build > 0
        ? Identity.Build.ToString(CultureInfo.InvariantCulture)
        : Identity.Version.ToString();

    internal static SetupRelease? Parse(IReadOnlyDictionary<string, string> info)
    {
        // Only version and md5 are required; every other key is optional and falls back to a
        // default.
        if (info == null
            || !info.TryGetValue("version", out string? marketingVersion)
            || !info.TryGetValue("md5", out string? md5))
        {
            return null;
        }

        if (!Version.TryParse((marketingVersion ?? string.Empty).Trim(), out Version? marketedVersion)
            || !Regex.IsMatch(md5 ?? string.Empty, "^[0-9A-Fa-f]{32}$"))
        {
            return null;
        }

        long build = 0;
        if (info.TryGetValue("build", out string? rawBuild))
        {
            // A signed, non-numeric or overflowing build leaves build at 0, so CacheBuster falls
            // back to the version.
            long.TryParse((rawBuild ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out build);
        }

        // A filename that is absent or not a bare executable name falls back to DefaultFileName
        // instead of rejecting the release.
        string fileName = info.TryGetValue("filename", out string? rawFileName) && IsBareExecutableName(rawFileName)
            ? rawFileName.Trim()
            : DefaultFileName;

        Version? minimumSetupVersion = null;
        if (info.TryGetValue("min_setup_version", out string? rawMinimum)
            && Version.TryParse((rawMinimum ?? string.Empty).Trim(), out Version? minimum))
        {
            minimumSetupVersion = minimum;
        }

        // Optional, like `filename` and `min_setup_version`: its absence means a normal release.
        bool isRollback = info.TryGetValue("flags", out string? flags)
            && string.Equals((flags ?? string.Empty).Trim(), "rollback", StringComparison.OrdinalIgnoreCase);

        return new SetupRelease(
            new LauncherBuildIdentity(marketedVersion, build),
            md5.Trim().ToUpperInvariant(),
            fileName,
            minimumSetupVersion,
            isRollback);
    }

    // Accepting only a bare `.exe` name keeps the file name safe wherever it is embedded.
    private static bool IsBareExecutableName(string? name)
    {
        string candidate = (name ?? string.Empty).Trim();
        // At least one character must precede ".exe", so ".exe" alone fails; separators, drive
        // colons and other invalid file-name characters are rejected.
        return candidate.Length > ".exe".Length
            && candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && candidate.IndexOfAny(new[] { '/', '\\', ':' }) < 0
            && candidate.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}

internal sealed class SetupSelfUpdateStatus
{
    internal SetupSelfUpdateStatus(
        SetupSelfUpdateState state,
        string currentVersion,
        string availableVersion,
        bool minimumSetupWarning,
        string? readySetupPath = null,
        string? notUpdatedSetupPath = null)
    {
        State = state;
        CurrentVersion = currentVersion;
        AvailableVersion = availableVersion;
        // The minimumSetupWarning argument is exposed as BlocksInstallation.
        BlocksInstallation = minimumSetupWarning;
        ReadySetupPath = readySetupPath;
        NotUpdatedSetupPath = notUpdatedSetupPath;
    }

    internal SetupSelfUpdateState State { get; }
    internal string CurrentVersion { get; }
    internal string AvailableVersion { get; }
    internal bool BlocksInstallation { get; }
    internal string? ReadySetupPath { get; }
    internal string? NotUpdatedSetupPath { get; }
    /// <summary>
    /// Shared instance with state None, empty version strings and no paths.
    /// </summary>
    internal static readonly SetupSelfUpdateStatus Inactive = new(
        SetupSelfUpdateState.None, string.Empty, string.Empty, false, null, null);
}
