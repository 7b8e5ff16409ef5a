using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SoltaLor.Services
{
    internal readonly record struct VersionedBackupResult(
        VersionedBackupOutcome Outcome,
        string? BackupPath)
    {
        /// <summary>
        /// Returns true when no backup protects the settings: the folder was too
        /// large, or the backup failed. The caller must then say explicitly that
        /// the settings are unprotected.
        /// </summary>
        internal bool LeftSettingsUnprotected =>
            Outcome is VersionedBackupOutcome.TooLarge or VersionedBackupOutcome.Failed;
    }

    internal enum VersionedBackupKind
    {
        /// <summary>Snapshot taken before an update.</summary>
        BeforeUpdate,

        /// <summary>Snapshot taken on the first start of a version.</summary>
        FirstStart
    }

    /// <summary>
    /// Builds and parses the file names of versioned recovery backups. A backup is
    /// named after the version its database is at:
    /// <c>YYYYMMDDHHmmssffff_CoAUpdate-{left}-{right}.zip</c> or
    /// <c>YYYYMMDDHHmmssffff_CoAFirstStart-{version}.zip</c>.
    /// </summary>
    /// <remarks>
    /// A name whose version parts are not plain four-part versions is rejected.
    ///
    /// Left version = the installation that produced the database contained in the
    /// archive. Right version = the version the launcher tried to start.
    /// </remarks>
    internal sealed class VersionedBackupName
    {
        internal const string TimestampFormat = "yyyyMMddHHmmssffff";

        private const string UpdateMarker = "_CoAUpdate-";
        private const string FirstStartMarker = "_CoAFirstStart-";
        private const string VersionPattern = @"\d{1,9}\.\d{1,9}\.\d{1,9}\.\d{1,9}";

        /// <summary>
        /// The timestamp group takes exactly as many digits as the format has characters (18), and
        /// both versions must be plain four-part versions.
        /// </summary>
        private static readonly Regex UpdateNamePattern = new(
            "^" + $@"(?<ts>\d{{{TimestampFormat.Length}}})" + UpdateMarker +
            $@"(?<from>{VersionPattern})-(?<to>{VersionPattern})\.zip" + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex FirstStartNamePattern = new(
            "^" + $@"(?<ts>\d{{{TimestampFormat.Length}}})" + FirstStartMarker +
            $@"(?<version>{VersionPattern})\.zip" + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Four-part version, optionally followed by a two- or three-letter suffix.</summary>
        private static readonly Regex RawVersionPattern = new(
            "^" + $@"(?<version>{VersionPattern})(?:" + @"\.[A-Za-z]{2,3})?" + "$",
            RegexOptions.CultureInvariant);

        private VersionedBackupName(
            VersionedBackupKind kind,
            DateTime timestamp,
            Version fromVersion,
            Version toVersion,
            string fileName)
        {
            Kind = kind;
            Timestamp = timestamp;
            FromVersion = fromVersion;
            ToVersion = toVersion;
            FileName = fileName;
        }

        internal VersionedBackupKind Kind { get; }

        internal DateTime Timestamp { get; }

        /// <summary>Version of the installation that produced the contained database.</summary>
        internal Version FromVersion { get; }

        /// <summary>
        /// Version the launcher tried to start when this backup was made. For a
        /// first start it equals <see cref="FromVersion"/>.
        /// </summary>
        internal Version ToVersion { get; }

        internal string FileName { get; }

        /// <summary>
        /// Returns the name's leading digits exactly as written, for example "202401021530450000"
        /// from a name starting with that text, without reformatting the parsed DateTime.
        /// </summary>
        internal string TimestampText => FileName[..TimestampFormat.Length];

        internal static bool TryNormalizeVersion(string? rawVersion, [NotNullWhen(true)] out Version? version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(rawVersion))
                return false;

            var match = RawVersionPattern.Match(rawVersion.Trim());
            if (!match.Success
                || !Version.TryParse(match.Groups["version"].Value, out var parsed)
                || parsed.Equals(new Version(0, 0, 0, 0)))
            {
                return false;
            }

            version = parsed;
            return true;
        }

        internal static string FormatFileName(
            VersionedBackupKind kind,
            string timestamp,
            Version fromVersion,
            Version toVersion)
        {
            // A first-start name holds only toVersion; parsing it back sets both versions to that
            // value.
            return kind == VersionedBackupKind.BeforeUpdate
                ? $"{timestamp}{UpdateMarker}{fromVersion}-{toVersion}.zip"
                : $"{timestamp}{FirstStartMarker}{toVersion}.zip";
        }

        internal static bool TryParse(string? path, [NotNullWhen(true)] out VersionedBackupName? name)
        {
            name = null;
            if (string.IsNullOrEmpty(path))
                return false;

            // Only the file name is matched, so a full path and a bare name parse the same way.
            var fileName = Path.GetFileName(path);
            var update = UpdateNamePattern.Match(fileName);
            if (update.Success)
            {
                return TryCreate(
                    VersionedBackupKind.BeforeUpdate,
                    update.Groups["ts"].Value,
                    update.Groups["from"].Value,
                    update.Groups["to"].Value,
                    fileName,
                    out name);
            }

            var firstStart = FirstStartNamePattern.Match(fileName);
            // The update pattern is tried first; a name that matches neither pattern gives false
            // with a null result.
            return firstStart.Success && TryCreate(
                VersionedBackupKind.FirstStart,
                firstStart.Groups["ts"].Value,
                firstStart.Groups["version"].Value,
                firstStart.Groups["version"].Value,
                fileName,
                out name);
        }

        /// <summary>True when the version falls inside this backup's range.</summary>
        internal bool Covers(Version version)
        {
            return FromVersion.CompareTo(version) <= 0 && version.CompareTo(ToVersion) <= 0;
        }

        private static bool TryCreate(
            VersionedBackupKind kind,
            string timestamp,
            string fromText,
            string toText,
            string fileName,
            [NotNullWhen(true)] out VersionedBackupName? name)
        {
            name = null;
            // Exact invariant parsing also rejects impossible dates, such as month 13, that the
            // digit pattern lets through.
            if (!DateTime.TryParseExact(
                    timestamp,
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedTimestamp))
            {
                return false;
            }

            if (!TryNormalizeVersion(fromText, out var fromVersion)
                || !TryNormalizeVersion(toText, out var toVersion)
                || fromVersion.CompareTo(toVersion) > 0)
            {
                return false;
            }

            name = new VersionedBackupName(kind, parsedTimestamp, fromVersion, toVersion, fileName);
            return true;
        }
    }
}
