/*
 * Decides whether to show an InfoBar with a Russian connectivity guide and supplies its markdown.
 * The guide applies only when MelroTra.ini names Russian as the game or launcher language. A
 * dismissal is remembered by the presence of a marker file in a cache folder. A forced state, set
 * through ForceShow, overrides the marker and blocks Dismiss until ClearForceShow is called. The
 * markdown comes from an embedded Avalonia asset, or from a file on disk found by walking up from
 * the base directory.
 */
using IniParser;
using System;
using System.IO;

namespace SoltaLor.Services;

public class RegionalConnectivityGuideService
{
    private const string GuideAssetUri = "avares://SoltaLor/Assets/Guides/ru-connectivity-guide.ru.md";
    private const string DismissedCacheFileName = "regionalInfoBarDismissed.cache";

    private readonly string _melroTraIniPath;
    private readonly string _dismissedCacheFilePath;

    public RegionalConnectivityGuideService()
        : this(MelroTraIniService.GetMelroTraIniPath(), GetDefaultCacheDirectory())
    {
    }

    /// <summary>
    /// When the launcher folder holds no game, the cache goes under local application data, so
    /// nothing is created beside the launcher.
    /// </summary>
    private static string GetDefaultCacheDirectory()
    {
        var launcherDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        if (LauncherRunContextService.IsFolderWithoutGame(launcherDirectory))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LauncherCoA", "Cache");

        return Path.Combine(launcherDirectory, "cache");
    }

    /// <summary>
    /// Takes explicit paths; the marker file is always named regionalInfoBarDismissed.cache inside
    /// the given folder.
    /// </summary>
    public RegionalConnectivityGuideService(string melroTraIniPath, string cacheDirectory)
    {
        _melroTraIniPath = melroTraIniPath;
        _dismissedCacheFilePath = Path.Combine(cacheDirectory, DismissedCacheFileName);
    }

    /// <summary>
    /// True while the guide InfoBar was opened manually via the title-bar button.
    /// The re-show logic must not auto-dismiss it and the user must not be able to
    /// dismiss it (the title-bar button is the only way to close it while forced).
    /// </summary>
    public bool IsForceShown { get; private set; }

    /// <summary>False while the guide is force-shown.</summary>
    public bool IsDismissAllowed => !IsForceShown;

    /// <summary>True if the InfoBar should show and stay until the user dismisses it.</summary>
    public bool ShouldShow() => IsRussianLocale() && (IsForceShown || !IsDismissed());

    /// <summary>
    /// Reads the INI on every call, with headers auto-fixed, and returns true when either
    /// Locale.Language or Launcher.LauncherLanguage is "ru"; a missing or unreadable file gives
    /// false.
    /// </summary>
    public bool IsRussianLocale()
    {
        try
        {
            if (!File.Exists(_melroTraIniPath))
                return false;

            var data = MelroTraIniService.ReadWithFallback(_melroTraIniPath, autoFixMalformedHeaders: true);
            if (data is null)
                return false;

            return IsRussianLanguageCode(data["Locale"]?["Language"]) ||
                   IsRussianLanguageCode(data["Launcher"]?["LauncherLanguage"]);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RegionalConnectivityGuide] Could not read launcher language: {ex.Message}");
            return false;
        }
    }

    public static bool IsRussianLanguageCode(string? languageCode)
    {
        // Trims and ignores case, so " RU " matches, while null, "" or "ru-RU" do not.
        return string.Equals(languageCode?.Trim(), "ru", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows the guide regardless of the dismiss cache. Only applies to the Russian locale;
    /// otherwise any forced state is cleared.
    /// </summary>
    public void ForceShow(string reason)
    {
        // The language is checked again here, so a forced state can never exist while the locale
        // is not Russian.
        if (!IsRussianLocale())
        {
            ClearForceShow();
            return;
        }

        IsForceShown = true;
        ForceShowReason = reason;
    }

    public void ClearForceShow()
    {
        IsForceShown = false;
        ForceShowReason = null;
    }

    /// <summary>Why the guide was opened manually (surfaced in the InfoBar message).</summary>
    public string? ForceShowReason { get; private set; }

    /// <summary>
    /// Writes a UTC timestamp, but only the file's existence is checked later; nothing is written
    /// while the guide is forced.
    /// </summary>
    public void Dismiss()
    {
        if (!IsDismissAllowed)
            return;

        try
        {
            var directory = Path.GetDirectoryName(_dismissedCacheFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(_dismissedCacheFilePath, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RegionalConnectivityGuide] Could not write dismiss cache: {ex.Message}");
        }
    }

    public bool IsDismissed()
    {
        try
        {
            // Any existing marker counts as dismissed, whatever it contains.
            return File.Exists(_dismissedCacheFilePath);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RegionalConnectivityGuide] Could not read dismiss cache: {ex.Message}");
            return false;
        }
    }

    public string LoadGuideMarkdown()
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(GuideAssetUri));
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RegionalConnectivityGuide] Asset load failed, trying filesystem fallback: {ex.Message}");
            var fallbackPath = TryFindGuideFile();
            // With no file on disk either, the asset-loading exception is rethrown so the caller
            // sees the first failure.
            if (fallbackPath is null)
                throw;
            return File.ReadAllText(fallbackPath, System.Text.Encoding.UTF8);
        }
    }

    private static string? TryFindGuideFile()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and up to nine of its parents, looking for either an
        // Assets/Guides or a SoltaLor/Assets/Guides copy; it stops early at the filesystem root.
        for (int i = 0; directory != null && i < 10; i++, directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "Assets", "Guides", "ru-connectivity-guide.ru.md");
            if (File.Exists(candidate))
                return candidate;

            var projectCandidate = Path.Combine(directory.FullName, "SoltaLor", "Assets", "Guides", "ru-connectivity-guide.ru.md");
            if (File.Exists(projectCandidate))
                return projectCandidate;
        }
        return null;
    }
}
