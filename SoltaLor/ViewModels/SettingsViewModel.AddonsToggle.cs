/*
 * Supports the settings view: it builds the resolution list, guards closing, checks the launcher
 * version against mirror metadata, keeps the addon state in MelroTra.ini in step with the
 * Interface/Addons and Addons_disabled folders, lists GPUs through WMI and loads game translations
 * once per process. CheckForUpdatesAsync pulls text from DownloadLauncherInfoAsync, parses it with
 * ParseKeyValueContent and compares it with GetLocalBuildInfo. DetectAvailableGpus fills
 * _gpuInfoList, which GetSelectedGpuInfo reads, so it must run first. Translation lookups return
 * their fallbacks until EnsureGameTranslationsLoadedAsync has finished loading the shared static
 * tables.
 */
using Avalonia.Media;
using SoltaLor.Services;
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Windows.Input;
using System.IO;
using IniParser;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Logging;
using CommunityToolkit.Mvvm.Input;
using System.Management; // Added for WMI queries

namespace SoltaLor.ViewModels;

public partial class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Rebuilds Resolutions as the maximized entry followed by every parseable "WxH" string,
    /// deduplicated and sorted by width and then height. The current selection is added first, so
    /// it stays selectable even if the caller did not list it. Example: available ["1920x1080",
    /// "bad", "1280x720"] with Resolution "1600x900" gives [maximized, "1280x720", "1600x900",
    /// "1920x1080"].
    /// </summary>
    private void PublishResolutions(List<string> available)
    {
        // Captured before Resolutions is replaced and restored afterwards, so a bound list control
        // that resets its selection when the list changes cannot leave the property empty.
        var currentResolution = _resolution;

        // This adds to the caller's list, so the list passed in is changed as well as read.
        if (!string.IsNullOrWhiteSpace(Resolution) && Resolution != ResolutionMaximized
            && !available.Contains(Resolution))
            available.Add(Resolution);

        var resolutions = available
            .Select(s =>
            {
                var parts = s.Split('x');
                // Entries that do not split into exactly two integers get an int.MaxValue marker
                // so the Where below can drop them. Re-formatting the parsed numbers makes
                // "0800x600" and "800x600" the same entry before Distinct runs.
                return (parts.Length == 2 && int.TryParse(parts[0], out var w) &&
                        int.TryParse(parts[1], out var h)) ? (width: w, height: h) : (width: int.MaxValue, height: int.MaxValue);
            })
            .Where(t => t.width != int.MaxValue)
            .Distinct()
            .OrderBy(t => t.width)
            .ThenBy(t => t.height)
            .Select(t => $"{t.width}x{t.height}")
            .ToList();

        var merged = new List<string> { ResolutionMaximized };
        merged.AddRange(resolutions);

        Resolutions = merged;
        OnPropertyChanged(nameof(Resolutions));

        // Do not clear the selected resolution while updating the list.
        _resolution = currentResolution;
        OnPropertyChanged(nameof(Resolution));

        // Update the readonly display property
        OnPropertyChanged(nameof(ResolutionDisplay));
    }

    /// <summary>
    /// Republishes the list only when a concrete resolution is missing from it. The maximized entry
    /// is stripped before the call because PublishResolutions always puts it back at the front.
    /// </summary>
    private void EnsureResolutionIsSelectable(string resolution)
    {
        if (string.IsNullOrWhiteSpace(resolution) || resolution == ResolutionMaximized
            || Resolutions == null || Resolutions.Contains(resolution))
            return;

        PublishResolutions(Resolutions.Where(entry => entry != ResolutionMaximized).ToList());
    }

    public Action? CancelReportGenerationAction { get; set; }

    private async Task ExecuteCloseCommandAsync()
    {
        if (await TryConfirmCloseAsync())
            CloseSettings();
    }

    /// <summary>
    /// Returns true when the view may close. A running integrity report is confirmed and then
    /// cancelled, and in that case unsaved changes are not asked about. Otherwise unsaved changes
    /// need a confirmation, and a clean state closes at once.
    /// </summary>
    internal async Task<bool> TryConfirmCloseAsync()
    {
        // Only one confirmation can be open at a time. A second call made while a dialog is
        // showing returns false at once rather than stacking another dialog.
        if (Interlocked.CompareExchange(ref _closeConfirmationInProgress, 1, 0) != 0)
            return false;

        try
        {
            if (IsGeneratingIntegrityReport)
            {
                bool confirmed = await MainViewModel.RequestShowConfirmationDialog(
                    Assets.Resources.Resources.IntegrityReportInProgressText,
                    Assets.Resources.Resources.IntegrityReportInProgressHeader);
                if (!confirmed)
                    return false;

                // The report is cancelled only after the user confirms, and close proceeds without
                // also prompting about unsaved settings.
                CancelReportGenerationAction?.Invoke();
                return true;
            }

            if (!HasUnsavedChanges)
                return true;

            return await MainViewModel.RequestShowConfirmationDialog(
                Assets.Resources.Resources.ExitWithoutSavingText,
                Assets.Resources.Resources.ExitWithoutSavingHeader);
        }
        finally
        {
            // Reset in finally so that a dialog which throws, or either early return, does not
            // leave closing blocked for good.
            Volatile.Write(ref _closeConfirmationInProgress, 0);
        }
    }

    private void CloseSettings() {
        // Return to the previous view
        _mainViewModel.RestorePreviousView();
    }

    public List<string> Resolutions { get; private set; }

    /// <summary>
    /// NaN and infinities fall back to defaultValue, and anything else is clamped. Example: with
    /// min 0 and max 100, 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static double NormalizePercent(double value, double min, double max, double defaultValue)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return defaultValue;

        return Math.Min(max, Math.Max(min, value));
    }

    private static int ParseInt(string value, int defaultValue)
    {
        // Invariant culture with NumberStyles.Integer accepts surrounding whitespace and a leading
        // sign, so " -3 " parses to -3. "1,000" or "2.5" returns defaultValue.
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
    }

    /// <summary>
    /// Clamps a percent to the MinPercent..MaxPercent range and writes it as a fraction with an
    /// invariant decimal point. Example: 75 with format "0.00" gives "0.75" on any system locale.
    /// </summary>
    private static string FormatPercentAsDecimal(double value, double defaultValue, string format)
    {
        return (NormalizePercent(value, MinPercent, MaxPercent, defaultValue) / 100.0)
            .ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    public List<string> DisplayModes
    {
        get => _displayModes;
        set
        {
            _displayModes = value;
            OnPropertyChanged(nameof(DisplayModes));
        }
    }

    public string? VersionStatus { get; private set; }
    public SolidColorBrush? VersionStatusColor { get; private set; }

    /// <summary>
    /// Reads the build stamp from the entry assembly's informational version. It returns the stamp
    /// reformatted as day.month.year time when the text after "build" matches yyMMddHHmm exactly,
    /// the raw text when it does not (a "_Dev" suffix makes the exact parse fail), and an empty
    /// string when there is no "build" marker.
    /// </summary>
    private string GetBuildDate()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (version != null && version.Contains("build"))
        {
            // Only the segment directly after the first "build" is kept, so any "+" before it is
            // dropped together with the prefix.
            var buildPart = version.Split("build")[1];    // either "2508092217" or "2508092217_Dev"
            
            if (DateTime.TryParseExact(buildPart, "yyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
            {
                return date.ToString("dd.MM.yyyy HH:mm");
            }
            
            return buildPart;
        }

        return string.Empty;
    }

    /// <summary>
    /// Appends the formatted build date in parentheses when one is available.
    /// </summary>
    private string GetLauncherVersionUpToDateStatus()
    {
        var buildDate = GetBuildDate();
        if (!string.IsNullOrEmpty(buildDate))
        {
            return Assets.Resources.Resources.LauncherVersionUpToDate + " (" + buildDate + ")";
        }
        return Assets.Resources.Resources.LauncherVersionUpToDate;
    }

    /// <summary>
    /// Shows a checking state, then sets VersionStatus and VersionStatusColor from the comparison
    /// of the local file version with the remote "version" key. Empty metadata or a missing key is
    /// shown as up to date. Any exception, including a download failure where every mirror fails or
    /// a version string that System.Version cannot parse, becomes the failure message.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        VersionStatus = Assets.Resources.Resources.CheckingVersion;
        VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#C8C0B2"), 1.0);
        OnPropertyChanged(nameof(VersionStatus));
        OnPropertyChanged(nameof(VersionStatusColor));

        try
        {
            // Get current timestamp to bypass cache
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Check for update info file
            var content = await DownloadLauncherInfoAsync(timestamp.ToString());
            if (string.IsNullOrWhiteSpace(content))
            {
                // No version info available, show up to date
                VersionStatus = GetLauncherVersionUpToDateStatus();
                VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#AFC08A"), 1.0);
                OnPropertyChanged(nameof(VersionStatus));
                OnPropertyChanged(nameof(VersionStatusColor));
                return;
            }
            // Parse key-value content
            var dict = ParseKeyValueContent(content);
            if (!dict.TryGetValue("version", out var remoteVersion) || string.IsNullOrWhiteSpace(remoteVersion))
            {
                // No version field, show up to date
                VersionStatus = GetLauncherVersionUpToDateStatus();
                VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#AFC08A"), 1.0);
                OnPropertyChanged(nameof(VersionStatus));
                OnPropertyChanged(nameof(VersionStatusColor));
                return;
            }
            // Get current build version with fallback
            var (currentBuild, _) = GetLocalBuildInfo();
            // Each System.Version constructor throws on text such as "1.2-beta"; the catch below
            // turns that into the failure status.
            var currentBuildVersion = new Version(currentBuild);
            var remoteBuildVersion = new Version(remoteVersion);
            
            var comparison = currentBuildVersion.CompareTo(remoteBuildVersion);
            if (comparison < 0)
            {
                // Current version is older than remote
                VersionStatus = Assets.Resources.Resources.NewVersionAvailable;
                VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#D6B16E"), 1.0);
            }
            else if (comparison > 0)
            {
                // Current version is newer than remote
                var buildDate = GetBuildDate();
                if (!string.IsNullOrEmpty(buildDate))
                {
                    VersionStatus = string.Format(Assets.Resources.Resources.UsingPreReleaseVersionWithDate, buildDate);
                }
                else
                {
                    VersionStatus = Assets.Resources.Resources.UsingPreReleaseVersion;
                }
                VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#D6B16E"), 1.0);
            }
            else
            {
                // Current version matches remote (equal)
                VersionStatus = GetLauncherVersionUpToDateStatus();
                VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#AFC08A"), 1.0);
            }
            OnPropertyChanged(nameof(VersionStatus));
            OnPropertyChanged(nameof(VersionStatusColor));
        }
        catch (Exception ex)
        {
            VersionStatus = string.Format(Assets.Resources.Resources.FailedToCheckForUpdates, ex.Message);
            VersionStatusColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#DBA19A"), 1.0);
            OnPropertyChanged(nameof(VersionStatus));
            OnPropertyChanged(nameof(VersionStatusColor));
        }
    }

    /// <summary>
    /// Tries each mirror candidate in order and returns the first body that is a 200 response from
    /// the expected URI and is not an HTML page. Each failure is remembered, and after the last one
    /// an HttpRequestException wraps the most recent error. With no candidates the inner exception
    /// is null. The caller passes a Unix-seconds timestamp as the version argument.
    /// </summary>
    private static async Task<string> DownloadLauncherInfoAsync(string version)
    {
        Exception? lastException = null;
        foreach (var attempt in AlteRio.Downloads.DownloadMirrorCatalog.BuildCandidates(
                     AlteRio.Downloads.DownloadContentRoot.Launcher, "launcher_info.txt", version, 0))
        {
            try
            {
                // A new client is built for each attempt, so the 30-second timeout applies to each
                // mirror separately, not to the whole loop.
                using var httpClient = NetworkService.CreateConfiguredHttpClient("LauncherVersionCheck");
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                using var response = await httpClient.GetAsync(attempt.Uri);
                // A redirect that ends on a URI the catalog does not accept for this mirror is
                // treated like an error status, and the loop moves on to the next candidate.
                if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                    !AlteRio.Downloads.DownloadMirrorCatalog.IsExpectedResponseUri(
                        attempt.Mirror,
                        attempt.Uri,
                        response.RequestMessage?.RequestUri))
                {
                    throw new InvalidDataException("Invalid response from " + attempt.ProviderName + ".");
                }

                var content = await response.Content.ReadAsStringAsync();
                var trimmed = (content ?? string.Empty).TrimStart();
                // An HTML document is rejected because ParseKeyValueContent would otherwise read
                // it as plain key=value text.
                if (string.IsNullOrWhiteSpace(content) ||
                    trimmed.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Invalid metadata from " + attempt.ProviderName + ".");
                }

                return content;
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }

        throw new HttpRequestException("All launcher metadata mirrors failed.", lastException);
    }

    private (string version, long buildTimestamp) GetLocalBuildInfo()
    {
        try
        {
            // Get current executable version as string
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                var fileVersion = versionInfo.FileVersion ?? "0.0.0.0";
                var productVersion = versionInfo.ProductVersion ?? "";
                
                // Extract build timestamp from product version
                // Handle versions like "2508101708", "2508101708_Dev", "2508101708_Signed", etc.
                long buildTimestamp = 0;
                var match = System.Text.RegularExpressions.Regex.Match(productVersion, @"\+build(\d+)");
                if (match.Success)
                {
                    // On a failed parse (digits too long for a long) TryParse sets buildTimestamp
                    // back to 0.
                    long.TryParse(match.Groups[1].Value, out buildTimestamp);
                }
                
                return (fileVersion, buildTimestamp);
            }
        }
        catch
        {
            // Ignore errors in getting local version
        }
        return ("0.0.0.0", 0);
    }

    // Helper to parse key=value content
    private static Dictionary<string, string> ParseKeyValueContent(string content)
    {
        // Keys are case-insensitive, so "Version=" and "version=" fill the same entry. A repeated
        // key keeps the last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(content))
            return dict;
        var lines = content.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                continue;
            // idx > 0 skips lines with no '=' and lines that start with '='. Only the first '='
            // splits, so "a=b=c" stores "b=c" under "a".
            var idx = trimmed.IndexOf('=');
            if (idx > 0)
            {
                var key = trimmed.Substring(0, idx).Trim();
                var value = trimmed.Substring(idx + 1).Trim();
                if (!string.IsNullOrWhiteSpace(key))
                    dict[key] = value;
            }
        }
        return dict;
    }

    public bool HasAddons
    {
        get => _hasAddons;
        private set
        {
            if (_hasAddons != value)
            {
                _hasAddons = value;
                OnPropertyChanged(nameof(HasAddons));
            }
        }
    }

    /// <summary>
    /// AddonsStatusText and AddonsStatusColor are computed from this value, so the setter raises
    /// their change notifications too.
    /// </summary>
    public bool AddonsEnabled
    {
        get => _addonsEnabled;
        set
        {
            if (_addonsEnabled != value)
            {
                _addonsEnabled = value;
                OnPropertyChanged(nameof(AddonsEnabled));
                OnPropertyChanged(nameof(AddonsStatusText));
                OnPropertyChanged(nameof(AddonsStatusColor));
            }
        }
    }

    /// <summary>
    /// Delegates the folder and config change to AddonsToggleService and then mirrors the state the
    /// service reports back. Even after a failed toggle, AddonsEnabled shows what is actually on
    /// disk, not the state that was asked for.
    /// </summary>
    public AddonToggleResult ToggleAddonsState(bool newState)
    {
        var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        Console.WriteLine($"ToggleAddonsState called with newState={newState}");

        var result = AddonsToggleService.Toggle(launcherDir, newState);
        AddonsEnabled = result.ActualEnabled;

        if (!result.Success)
            Console.WriteLine($"ToggleAddonsState failed. ErrorKind={result.ErrorKind}, Details={result.ExceptionMessage}");

        return result;
    }

    /// <summary>
    /// Errors are only logged, so the caller carries on with the in-memory state even when the INI
    /// file was not updated.
    /// </summary>
    private void SaveAddonsStateToConfig(bool disabled)
    {
        if (!AddonsToggleService.TrySaveAddonsStateToConfig(
                Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory,
                disabled,
                out var ex))
        {
            Console.WriteLine($"Error saving addons state to config: {ex?.Message}");
        }
    }

    /// <summary>
    /// Makes the addon folder name match the AddonsDisabled flag in MelroTra.ini. If the INI cannot
    /// be read, nothing is moved. A folder is renamed only when exactly one of the two exists and
    /// it has the wrong name; when both exist, neither is touched.
    /// </summary>
    public void SyncAddonsFolderWithConfig()
    {
        string gameDir = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "Interface");
        string addonsPath = Path.Combine(gameDir, "Addons");
        string disabledPath = Path.Combine(gameDir, "Addons_disabled");

        bool addonsDisabledInConfig = false;
        var melroTraPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
        try
        {
            if (File.Exists(melroTraPath))
            {
                var parser = new IniParser.FileIniDataParser();
                var data = parser.ReadFile(melroTraPath);
                if (data.Sections.ContainsSection("Launcher") && data["Launcher"].ContainsKey("AddonsDisabled"))
                {
                    addonsDisabledInConfig = data["Launcher"]["AddonsDisabled"] == "1";
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading MelroTra.ini: {ex.Message}");
            return;
        }

        if (!Directory.Exists(gameDir))
            Directory.CreateDirectory(gameDir);

        var addonsExists = Directory.Exists(addonsPath);
        var disabledExists = Directory.Exists(disabledPath);

        // With no addon folder at all, a disabled flag has nothing to match, so it is reset to 0
        // and no folder is created.
        if (!addonsExists && !disabledExists)
        {
            if (addonsDisabledInConfig)
            {
                try
                {
                    // The read-modify-write runs inside the service's synchronized section so it
                    // does not overlap other writers of MelroTra.ini.
                    MelroTraIniService.ExecuteSynchronized(() =>
                    {
                        // The file is read again inside the synchronized section, so the write
                        // starts from the current contents and not from the copy read above.
                        var parser = new IniParser.FileIniDataParser();
                        var data = parser.ReadFile(melroTraPath);
                        data["Launcher"]["AddonsDisabled"] = "0";
                        if (!MelroTraIniService.SafeWriteIni(melroTraPath, data))
                            throw new IOException("Failed to save MelroTra.ini.");
                    });
                    Console.WriteLine("No addons folder found, but config was disabled. Automatically set AddonsDisabled to 0.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error updating MelroTra.ini: {ex.Message}");
                }
            }
            Console.WriteLine("No addons folder exists. Skipping folder synchronization.");
            return;
        }

        try
        {
            if (addonsDisabledInConfig)
            {
                if (addonsExists && !disabledExists)
                {
                    Directory.Move(addonsPath, disabledPath);
                    Console.WriteLine("Renamed Addons to Addons_disabled to match config");
                }
            }
            else
            {
                if (!addonsExists && disabledExists)
                {
                    Directory.Move(disabledPath, addonsPath);
                    Console.WriteLine("Renamed Addons_disabled to Addons to match config");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error synchronizing addon folders: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets AddonsEnabled from the INI flag when it is present, and otherwise from which addon
    /// folder exists. In the fallback, the detected state is written back to the INI only when a
    /// folder exists. In install mode, addons are shown as present but disabled and nothing is read
    /// from disk.
    /// </summary>
    private void InitializeAddonsState()
    {
        if (IsInstallModeSettings)
        {
            AddonsEnabled = false;
            HasAddons = true;
            return;
        }

        // Read addon state from config first, fall back to folder existence sync when config is missing.
        var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        string gameDir = Path.Combine(launcherDir, "Interface");
        string addonsPath = Path.Combine(gameDir, "Addons");
        string disabledPath = Path.Combine(gameDir, "Addons_disabled");

        bool configAddonsDisabled = false;
        bool foundConfigValue = false;

        var melroTraPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
        try
        {
            if (File.Exists(melroTraPath))
            {
                var parser = new IniParser.FileIniDataParser();
                var data = parser.ReadFile(melroTraPath);
                if (data.Sections.ContainsSection("Launcher") && data["Launcher"].ContainsKey("AddonsDisabled"))
                {
                    configAddonsDisabled = data["Launcher"]["AddonsDisabled"] == "1";
                    foundConfigValue = true;
                    AddonsEnabled = !configAddonsDisabled;
                }
            }
        }
        catch
        {
            // A corrupt or unreadable INI is treated like a missing value, so the folder fallback
            // below decides the state.
            foundConfigValue = false;
        }

        if (!foundConfigValue)
        {
            // Fallback logic: check folder existence
            bool addonsExists = Directory.Exists(addonsPath);
            bool disabledExists = Directory.Exists(disabledPath);

            // When both folders exist, Addons wins and the state is enabled.
            if (addonsExists)
            {
                AddonsEnabled = true;
            }
            else if (disabledExists)
            {
                AddonsEnabled = false;
            }
            else
            {
                AddonsEnabled = false; // default when neither folder exists
            }

            // sync config with detected state
            if (addonsExists || disabledExists)
            {
                SaveAddonsStateToConfig(!AddonsEnabled);
            }
        }

        // Checked again after any writes, so it reflects the folders as they are now rather than
        // the values captured above.
        HasAddons = Directory.Exists(addonsPath) || Directory.Exists(disabledPath);
    }

    public string AddonsStatusText => IsInstallModeSettings
        ? Assets.Resources.Resources.ResourceManager.GetString("Addons_AvailableAfterInstall", Assets.Resources.Resources.Culture) ?? "Available after the game is installed"
        : AddonsEnabled
        ? Assets.Resources.Resources.AddonsActive
        : Assets.Resources.Resources.AddonsInactive;

    public SolidColorBrush AddonsStatusColor => IsInstallModeSettings
        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#857B6D"), 1.0)
        : AddonsEnabled
        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#AFC08A"), 1.0)
        : new SolidColorBrush(Avalonia.Media.Color.Parse("#DBA19A"), 1.0);

    public ICommand CloseCommand { get; private set; }
    public ICommand ResetSettingsCommand { get; private set; }
    public ICommand CleanOldFilesCommand { get; }
    public ICommand GenerateIntegrityReportCommand { get; private set; }
    public ICommand CancelIntegrityReportCommand { get; private set; }
    public IntegrityReportSession? IntegrityReport => _mainViewModel?.IntegrityReport;
    public Task StartIntegrityReportAsync() => _mainViewModel!.StartIntegrityReportAsync();

    public string LoadingText => Assets.Resources.Resources.Loading;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (_isLoading == value) return;
            _isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>
    /// While loading, a null from a binding that is resetting its items is ignored, so the stored
    /// GPU name survives until the list is filled.
    /// </summary>
    public string SelectedGpu
    {
        get => _selectedGpu;
        set
        {
            // Ignore null values while loading to prevent premature saves
            if (_isLoading && value == null) return;

            if (_selectedGpu != value)
            {
                _selectedGpu = value;
                OnPropertyChanged(nameof(SelectedGpu));
            }
        }
    }

    public List<string> AvailableGpus
    {
        get => _availableGpus;
        set
        {
            _availableGpus = value;
            OnPropertyChanged(nameof(AvailableGpus));
        }
    }

    /// <summary>
    /// An empty value, the localized default text and the literal "Auto Detect" all mean that no
    /// specific adapter was chosen.
    /// </summary>
    private bool IsGpuWindowsDefaultSelection(string? value)
    {
        return string.IsNullOrEmpty(value) || value == GpuWindowsDefaultText || value == "Auto Detect";
    }

    private static bool HasValidGpuIds(GpuInfo? gpu)
    {
        return gpu != null && gpu.VendorId > 0 && gpu.DeviceId > 0;
    }

    /// <summary>
    /// Returns null for the default choice or before DetectAvailableGpus has run. If two adapters
    /// share a name, the first one detected is returned.
    /// </summary>
    private GpuInfo? GetSelectedGpuInfo() {
        if (_gpuInfoList == null || _gpuInfoList.Count == 0 || string.IsNullOrEmpty(SelectedGpu))
            return null;

        if (IsGpuWindowsDefaultSelection(SelectedGpu))
            return null;

        return _gpuInfoList.FirstOrDefault(gpu => gpu.Name == SelectedGpu && HasValidGpuIds(gpu)); 
    }

    /// <summary>
    /// Returns the default entry followed by the name of each WMI video controller whose PNP device
    /// ID yields nonzero vendor and device IDs, and rebuilds _gpuInfoList in the same order. An
    /// exception stops the scan but keeps the adapters already added.
    /// </summary>
    private List<string> DetectAvailableGpus()
    {
        var defaultList = new List<string> { GpuWindowsDefaultText };
        _gpuInfoList = new List<GpuInfo>();

        try
        {
            int adapterIndex = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // adapterIndex is incremented for every named controller, skipped ones
                        // included, so the stored indices can have gaps.
                        var gpu = new GpuInfo
                        {
                            Name = name,
                            AdapterIndex = adapterIndex++
                        };

                        // Try to get PCI vendor and device IDs
                        var pnpDeviceId = obj["PNPDeviceID"]?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(pnpDeviceId))
                        {
                            // Parse PCI device ID (e.g., "PCI\VEN_10DE&DEV_1C8D&SUBSYS_...")
                            int vendorPos = pnpDeviceId.IndexOf("VEN_");
                            if (vendorPos >= 0)
                            {
                                // This reads the four characters that follow "VEN_"; the "DEV_"
                                // branch below does the same for the device ID.
                                var vendorStr = pnpDeviceId.Substring(vendorPos + 4, 4);
                                gpu.VendorId = GpuInfo.ParseHexString(vendorStr);
                            }

                            int devicePos = pnpDeviceId.IndexOf("DEV_");
                            if (devicePos >= 0)
                            {
                                var deviceStr = pnpDeviceId.Substring(devicePos + 4, 4);
                                gpu.DeviceId = GpuInfo.ParseHexString(deviceStr);
                            }
                        }

                        if (!HasValidGpuIds(gpu))
                        {
                            Console.WriteLine($"Skipping GPU without PCI vendor/device ids: {name}");
                            continue;
                        }

                        // Get driver version
                        gpu.DriverVersion = obj["DriverVersion"]?.ToString() ?? "";

                        // Calculate LUID (locally unique identifier) from vendor and device IDs
                        // This is a 64-bit value that uniquely identifies the adapter
                        gpu.LUIDLow = (uint)(gpu.VendorId * 10000 + gpu.DeviceId);
                        // Example: VendorId 2, DeviceId 3 and AdapterIndex 1 give LUIDLow 20003
                        // and LUIDHigh 1.
                        gpu.LUIDHigh = (uint)gpu.AdapterIndex;

                        _gpuInfoList.Add(gpu);
                        defaultList.Add(name);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error detecting GPUs: {ex.Message}");
        }
        return defaultList;
    }

    /// <summary>
    /// Game translations are shared by every instance and loaded once per process under
    /// _gameTranslationsLoadLock; until then both tables are empty and every lookup uses its
    /// fallback.
    /// </summary>
    private static readonly object _gameTranslationsLoadLock = new();
    /// <summary>
    /// The active language table; the next field holds the English table used when a key is missing
    /// or blank here.
    /// </summary>
    private static Dictionary<string, string> _gameTranslations = new();
    private static Dictionary<string, string> _gameTranslationsEnglish = new();
    /// <summary>
    /// Volatile so that a thread reading translations sees the flag set by the loader thread
    /// without taking the lock.
    /// </summary>
    private static volatile bool _gameTranslationsLoadedFromClient;

    /// <summary>
    /// The first caller starts the load on the thread pool, and every later caller receives the
    /// same task. The lock stops two callers from both seeing a null task and starting two loads.
    /// </summary>
    internal static Task EnsureGameTranslationsLoadedAsync()
    {
        lock (_gameTranslationsLoadLock)
        {
            return _gameTranslationsLoadTask ??= Task.Run(LoadGameTranslations);
        }
    }

    /// <summary>
    /// The language code comes from Locale.Language in MelroTra.ini and defaults to "eneu". When
    /// the language is "eneu", both tables point to the same dictionary, so no second load is made.
    /// Any exception leaves both tables empty and the flag false.
    /// </summary>
    private static void LoadGameTranslations()
    {
        try
        {
            // Get launcher language from MelroTra.ini, default to "eneu" (English)
            string launcherLanguageCode = "eneu";
            string languageSource = "default eneu (MelroTra.ini not found)";
            string melroTraPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
            if (File.Exists(melroTraPath))
            {
                var parser = new FileIniDataParser();
                var Data = parser.ReadFile(melroTraPath);
                var languageCode = Data["Locale"]?["Language"];
                if (!string.IsNullOrWhiteSpace(languageCode))
                {
                    launcherLanguageCode = languageCode;
                    languageSource = $"MelroTra.ini Locale.Language = '{languageCode}'";
                }
                else
                {
                    languageSource = "MelroTra.ini found but Locale.Language missing/empty, falling back to eneu";
                }
            }
            Console.WriteLine($"[SettingsViewModel] Loading game translations (languageCode='{launcherLanguageCode}', source={languageSource})");
            var loadedTranslations = TranslationService.LoadGameTranslations(launcherLanguageCode);
            // False when the service returns null, which sends every later GetGameTranslation call
            // straight to its fallback even if the English table loaded.
            _gameTranslationsLoadedFromClient = loadedTranslations != null;
            _gameTranslations = loadedTranslations ?? new Dictionary<string, string>();
            _gameTranslationsEnglish = launcherLanguageCode == "eneu"
                ? _gameTranslations
                : TranslationService.LoadGameTranslations("eneu") ?? new Dictionary<string, string>();
            Console.WriteLine($"[SettingsViewModel] Loaded {_gameTranslations.Count} game translations for language: {launcherLanguageCode} (loadedFromClient={_gameTranslationsLoadedFromClient})");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SettingsViewModel] Error loading game translations: {ex.Message}");
            _gameTranslations = new Dictionary<string, string>();
            _gameTranslationsEnglish = new Dictionary<string, string>();
            _gameTranslationsLoadedFromClient = false;
        }
    }

    /// <summary>
    /// Lookup order is the active language, then English, then fallback. A key whose stored value
    /// is blank moves on to the next step. Before the load finishes, or after it fails, the
    /// fallback is returned.
    /// </summary>
    private static string GetGameTranslation(string key, string fallback)
    {
        if (_gameTranslationsLoadedFromClient)
        {
            // Prefer lookup from loaded game translations
            if (_gameTranslations.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;

            // Fallback: try English translations
            if (_gameTranslationsEnglish.TryGetValue(key, out var englishValue) && !string.IsNullOrWhiteSpace(englishValue))
                return englishValue;
        }

        // Fallback
        return fallback;
    }

    /// <summary>
    /// Unlike GetGameTranslation, this counts a key whose value is blank, so it can return true
    /// while the lookup still falls back.
    /// </summary>
    private static bool HasGameTranslation(string key)
    {
        return _gameTranslationsLoadedFromClient && (
            _gameTranslations.ContainsKey(key) ||
            _gameTranslationsEnglish.ContainsKey(key));
    }
}
