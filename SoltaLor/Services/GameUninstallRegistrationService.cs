using System.Security.Cryptography;
using System.Text;
using AlteRio.Downloads;

namespace SoltaLor.Services;

/// <summary>
/// Keeps one "Installed apps" entry per install folder. The entry name is derived from the folder,
/// so two installs never share an entry and the uninstall of one leaves the other alone.
/// </summary>
internal sealed class GameUninstallRegistrationService
{
    private const string EntryNamePrefix = "ChroniclesOfArcadia_";
    private const string DisplayName = "Chronicles of Arcadia";
    private const string DevelopmentDisplayName = "Chronicles of Arcadia DEV";
    private const string LauncherFileName = "Launcher.exe";
    private const string InstallLocationValue = "InstallLocation";

    private readonly InstallPathService _pathService;
    private readonly IUninstallEntryStore _store;

    internal GameUninstallRegistrationService(InstallPathService pathService, IUninstallEntryStore store)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    internal static GameUninstallRegistrationService CreateForCurrentUser()
    {
        return new GameUninstallRegistrationService(new InstallPathService(), new WindowsUninstallEntryStore());
    }

    /// <summary>
    /// Stable for one folder whatever its spelling (case, trailing separator); free of
    /// backslashes, so it also serves in a named mutex.
    /// </summary>
    internal static string GetEntryName(string installPath)
    {
        string normalized = NormalizePath(installPath).ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return EntryNamePrefix + Convert.ToHexString(hash, 0, 8);
    }

    internal IReadOnlyCollection<string> GetOtherRegisteredInstallPaths(string installPath)
    {
        string normalized = NormalizePath(installPath);
        List<string> others = [];
        foreach ((string _, string location) in ReadOwnEntries())
        {
            if (!IsSamePath(location, normalized) && Directory.Exists(location))
            {
                others.Add(location);
            }
        }

        return others;
    }

    /// <summary>
    /// Removes this folder's entry, and any older entry of ours that points at the same folder.
    /// </summary>
    internal void Unregister(string installPath)
    {
        string normalized = NormalizePath(installPath);
        _store.DeleteEntry(GetEntryName(normalized));
        foreach ((string entryName, string location) in ReadOwnEntries())
        {
            if (IsSamePath(location, normalized))
            {
                _store.DeleteEntry(entryName);
            }
        }
    }

    /// <summary>
    /// Drops entries whose folder no longer holds the launcher, so "Installed apps" never offers
    /// an uninstall that cannot start.
    /// </summary>
    internal void TidyEntries()
    {
        foreach ((string entryName, string location) in ReadOwnEntries())
        {
            if (string.IsNullOrWhiteSpace(location) || !File.Exists(Path.Combine(location, LauncherFileName)))
            {
                Console.WriteLine($"[InstalledApps] Removing stale entry {entryName} ({location}).");
                _store.DeleteEntry(entryName);
            }
        }
    }

    internal bool RegisterOrRefresh(string installPath, string gameVersion, bool isDevelopmentClient, out string error)
    {
        error = string.Empty;
        try
        {
            string normalized = _pathService.NormalizeInstallPath(installPath);
            string launcherPath = Path.Combine(normalized, LauncherFileName);
            if (!File.Exists(launcherPath))
            {
                error = "Launcher.exe is missing";
                return false;
            }

            string entryName = GetEntryName(normalized);
            Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DisplayName"] = isDevelopmentClient ? DevelopmentDisplayName : DisplayName,
                ["DisplayVersion"] = gameVersion ?? string.Empty,
                ["Publisher"] = PublisherSignatureVerifier.ExpectedPublisher,
                [InstallLocationValue] = normalized,
                ["UninstallString"] = $"\"{launcherPath}\" --uninstall",
                ["DisplayIcon"] = GameIconFile.EnsureInInstallFolder(normalized),
                ["NoModify"] = 1,
                ["NoRepair"] = 1
            };

            // An unchanged entry is not written again.
            IReadOnlyDictionary<string, object?>? existing = _store.ReadEntry(entryName);
            if (existing != null && values.All(value =>
                    existing.TryGetValue(value.Key, out object? current) && Equals(current, value.Value)))
            {
                return true;
            }

            _store.WriteEntry(entryName, values);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns false only when the folder's MelroTra.ini cannot be read. The reason is empty for a
    /// player's client and names the setting for a team client, one whose VersionURL points at a
    /// server other than the known production mirrors.
    /// </summary>
    internal static bool TryGetTeamClientReason(string installPath, out string reason)
    {
        reason = string.Empty;
        string iniPath = Path.Combine(installPath, "MelroTra.ini");
        if (!File.Exists(iniPath))
        {
            return false;
        }

        var data = MelroTraIniService.ReadWithFallback(iniPath);
        if (data == null)
        {
            return false;
        }

        string? versionUrl = LanguageSettingsService.GetValue(data, "Launcher", "VersionURL")?.Trim();
        if (!string.IsNullOrEmpty(versionUrl)
            && (!Uri.TryCreate(versionUrl, UriKind.Absolute, out Uri? uri)
                || !DownloadMirrorCatalog.IsKnownProductionBase(uri, DownloadContentRoot.Patch)))
        {
            reason = "VersionURL=" + versionUrl;
        }

        return true;
    }

    internal static bool IsDevServerConfigured(string installPath)
    {
        return TryGetTeamClientReason(installPath, out string reason) && reason.Length > 0;
    }

    internal static bool IsDevelopmentFolder(string installPath, bool isDevelopmentClient, out string reason)
    {
        if (isDevelopmentClient)
        {
            reason = "development client";
            return true;
        }

        if (DevFilesCleanupService.IsGitDevEnvironment(installPath))
        {
            reason = "git working tree";
            return true;
        }

        return TryGetTeamClientReason(installPath, out reason) && reason.Length > 0;
    }

    private IEnumerable<(string EntryName, string Location)> ReadOwnEntries()
    {
        foreach (string entryName in _store.GetEntryNames().ToList())
        {
            if (!entryName.StartsWith(EntryNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            IReadOnlyDictionary<string, object?>? values = _store.ReadEntry(entryName);
            string location = values != null && values.TryGetValue(InstallLocationValue, out object? value)
                ? value?.ToString() ?? string.Empty
                : string.Empty;
            yield return (entryName, location);
        }
    }

    private static string NormalizePath(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static bool IsSamePath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(NormalizePath(left), NormalizePath(right), comparison);
    }
}
