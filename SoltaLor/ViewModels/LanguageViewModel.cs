/*
 * Lets the user pick a game language and a launcher language, then saves the choice and may
 * relaunch the launcher. InitializeAsync reads the game language list and the saved settings on a
 * background thread. The game list comes from a localization.ini packed in update.inf next to the
 * executable, or from a built-in list. It then fills the bound collections on the UI thread. The
 * flags _isInitialized, _isSaving and _canSaveSettings decide IsInteractionEnabled, CanClose and
 * CanApply, and SaveLanguageSettingsAsync does nothing until initialization has applied its state.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SoltaLor.Assets.Resources;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SoltaLor.Services;
using System.Threading.Tasks;
using IniParser;
using IniParser.Model;
using ICSharpCode.SharpZipLib.Zip;

namespace SoltaLor.ViewModels;

public class LanguageViewModel : INotifyPropertyChanged
{
    private readonly ILanguageViewHost _languageViewHost;
    private readonly LanguageSettingsService _languageSettingsService;
    /// <summary>
    /// Turns a language code into its flag bitmap; the internal constructor can supply one,
    /// otherwise LoadFlagImage reads it from the app assets.
    /// </summary>
    private readonly Func<string, Bitmap> _flagImageLoader;
    private LanguageItem? _selectedGameLanguage;
    private LanguageItem? _selectedLauncherLanguage;
    private bool _isInitialized;
    private bool _canSaveSettings;
    private bool _isSaving;
    /// <summary>
    /// Holds the first initialization task so that repeated InitializeAsync calls share one load
    /// instead of starting another.
    /// </summary>
    private Task? _initializationTask;

    /// <summary>
    /// Master list of 13 languages; GetOrAddLanguageItem and GetLauncherLanguageItem look codes up
    /// here with First, so a code missing from this list throws InvalidOperationException.
    /// </summary>
    private static readonly IReadOnlyList<LanguageDefinition> KnownLanguageDefinitions = new List<LanguageDefinition>
    {
        new("English", "eneu"),
        new("Deutsch (German)", "de"),
        new("Español (Spanish)", "es"),
        new("Polski (Polish)", "pl"),
        new("Français (French)", "fr"),
        new("Türkçe (Turkish)", "tr"),
        new("Русский (Russian)", "ru"),
        new("العربية (Arabic)", "ae"),
        new("中文 (Chinese)", "cn"),
        new("Italiano (Italian)", "it"),
        new("Português (Portuguese)", "pt"),
        new("한국어 (Korean)", "kr"),
        new("日本語 (Japanese)", "jp")
    };

    /// <summary>
    /// Ten codes for the fallback game list; it, pt and kr are left out of it.
    /// </summary>
    private static readonly HashSet<string> DefaultLanguageCodes = new(StringComparer.Ordinal)
    {
        "eneu", "de", "es", "fr", "pl", "tr", "ru", "ae", "cn", "jp"
    };

    /// <summary>
    /// Filtering keeps the order of KnownLanguageDefinitions rather than the set's order, so the
    /// fallback starts English, Deutsch, Español, Polski, Français.
    /// </summary>
    private static readonly IReadOnlyList<LanguageDefinition> DefaultLanguageDefinitions = KnownLanguageDefinitions
        .Where(definition => DefaultLanguageCodes.Contains(definition.LanguageCode))
        .ToArray();

    /// <summary>
    /// The launcher list always offers all 13 known languages, whatever update.inf contains.
    /// </summary>
    private static readonly IReadOnlyList<LanguageDefinition> DefaultLauncherLanguageDefinitions =
        KnownLanguageDefinitions.ToArray();

    // UI strings
    public string LoadingText => Resources.ResourceManager.GetString(
        "LoadingLanguages", Resources.Culture);
    public string CloseButtonText => Resources.LauncherClose;

    public string ApplyButtonText => Resources.Apply;

    
    public string SelectGameLanguage => Resources.SelectGameLanguage;
    /// <summary>
    /// Looked up by key through ResourceManager, so the result is null when no resource of that
    /// name exists.
    /// </summary>
    public string UseSameLanguageText => Resources.ResourceManager.GetString(
        "UseSameLanguageForLauncher", Resources.Culture);
    public string SelectLauncherLanguage => Resources.SelectLauncherLanguage;
    public string SavedText => Resources.ResourceManager.GetString(
        "Saved", Resources.Culture);

    /// <summary>
    /// Starts true, so until settings load the launcher follows the game language.
    /// </summary>
    private bool _useSameLanguageForLauncher = true;

    public bool UseSameLanguageForLauncher
    {
        get => _useSameLanguageForLauncher;
        set
        {
            if (_useSameLanguageForLauncher == value)
                return;

            _useSameLanguageForLauncher = value;
            OnPropertyChanged(nameof(UseSameLanguageForLauncher));

            // Turning the option back on snaps the launcher selection to the game language;
            // turning it off keeps whatever launcher item is selected.
            if (_useSameLanguageForLauncher && SelectedGameLanguage != null)
                SelectedLauncherLanguage = GetLauncherLanguageItem(SelectedGameLanguage.LanguageCode);

            OnPropertyChanged(nameof(CanApply));
        }
    }

    /// <summary>
    /// The launcher language currently in effect, compared with the saved one to decide whether a
    /// restart is offered; it stays "eneu" until ApplyLoadedState sets it.
    /// </summary>
    private string _effectiveLauncherLanguageCode = "eneu";

    public ObservableCollection<LanguageItem> Languages { get; } = new();
    public ObservableCollection<LanguageItem> LauncherLanguages { get; } = new();

    public LanguageItem? SelectedLauncherLanguage
    {
        get => _selectedLauncherLanguage;
        set
        {
            // Reference comparison is enough because each collection holds its own item instances;
            // the same code in Languages and LauncherLanguages gives two distinct objects.
            if (ReferenceEquals(_selectedLauncherLanguage, value))
                return;

            _selectedLauncherLanguage = value;
            OnPropertyChanged(nameof(SelectedLauncherLanguage));
            OnPropertyChanged(nameof(CanApply));
        }
    }

    public LanguageItem? SelectedGameLanguage
    {
        get => _selectedGameLanguage;
        set
        {
            if (ReferenceEquals(_selectedGameLanguage, value))
                return;

            _selectedGameLanguage = value;
            OnPropertyChanged(nameof(SelectedGameLanguage));

            // Keeps the launcher selection in step with the game selection while the same-language
            // option is on.
            if (UseSameLanguageForLauncher && value != null)
                SelectedLauncherLanguage = GetLauncherLanguageItem(value.LanguageCode);

            OnPropertyChanged(nameof(CanApply));
        }
    }

    public ICommand CloseCommand { get; }

    public bool IsInteractionEnabled => _isInitialized && !_isSaving;
    public bool CanClose => !_isSaving;
    /// <summary>
    /// Apply needs finished loading, no save in progress, a writable settings source and a game
    /// selection, plus a launcher selection when languages differ.
    /// </summary>
    public bool CanApply => IsInteractionEnabled
        && _canSaveSettings
        && SelectedGameLanguage != null
        && (UseSameLanguageForLauncher || SelectedLauncherLanguage != null);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Wires the main view host and the service for the current launcher into the internal
    /// constructor.
    /// </summary>
    public LanguageViewModel(MainViewModel mainViewModel, object previousView)
        : this(new MainLanguageViewHost(mainViewModel), LanguageSettingsService.ForCurrentLauncher())
    {
    }

    /// <summary>
    /// Lets the host, settings service and flag loader be supplied directly; the close command
    /// ignores its parameter.
    /// </summary>
    internal LanguageViewModel(
        ILanguageViewHost languageViewHost,
        LanguageSettingsService languageSettingsService,
        Func<string, Bitmap>? flagImageLoader = null)
    {
        _languageViewHost = languageViewHost;
        _languageSettingsService = languageSettingsService;
        _flagImageLoader = flagImageLoader ?? LoadFlagImage;
        CloseCommand = new RelayCommand(_ => ExecuteCloseCommand());
    }

    internal Task InitializeAsync()
    {
        // The ??= hands back the same task on every call, so initialization runs at most once per
        // instance.
        return _initializationTask ??= InitializeCoreAsync();
    }

    private async Task InitializeCoreAsync()
    {
        try
        {
            // Both file reads run off the UI thread and come back together as a tuple.
            var loadedState = await Task
                .Run(() => (LoadLanguageDefinitions(), _languageSettingsService.Load()));
            // The observable collections and selections are bound to the view, so they are changed
            // on the UI thread.
            await Dispatcher.UIThread
                .InvokeAsync(() => ApplyLoadedState(loadedState.Item1, loadedState.Item2));
        }
        catch (Exception initializationError)
        {
            Console.WriteLine(
                $"[LanguageViewModel] Failed to initialize language settings: {initializationError.Message}");
            // On any load failure English is used for both, with the Unreadable status, which
            // later sets _canSaveSettings to false and keeps Apply disabled.
            var fallbackSettings = new LanguageSettingsSnapshot(
                "eneu",
                "eneu",
                true,
                LanguageSettingsSourceStatus.Unreadable);
            await Dispatcher.UIThread
                .InvokeAsync(() => ApplyLoadedState(DefaultLanguageDefinitions, fallbackSettings));
        }
    }

    /// <summary>
    /// Returns the parsed game languages or DefaultLanguageDefinitions; the optional directory
    /// replaces the one of the running executable.
    /// </summary>
    internal static IReadOnlyList<LanguageDefinition> LoadLanguageDefinitions(string? executableDirectory = null)
    {
        Console.WriteLine("Starting LoadLanguageDefinitions");

        // When the process path is unknown, the app domain base directory is used instead.
        executableDirectory ??= Path.GetDirectoryName(Environment.ProcessPath)
                                ?? AppDomain.CurrentDomain.BaseDirectory;
        var updateFilePath = Path.Combine(executableDirectory, "update.inf");

        if (!File.Exists(updateFilePath))
        {
            Console.WriteLine("File update.inf not found. Using built-in language list.");
            return DefaultLanguageDefinitions;
        }

        try
        {
            using var zipFile = new ZipFile(updateFilePath);
            // The archive entries are read with a fixed password.
            zipFile.Password = "<update-inf-password>";

            // Takes the first file entry whose name equals localization.ini, ignoring case;
            // directories and other files are skipped.
            foreach (ZipEntry entry in zipFile)
            {
                if (!entry.IsFile || !entry.Name.Equals("localization.ini", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var entryStream = zipFile.GetInputStream(entry);
                using var reader = new StreamReader(entryStream);

                var parser = new FileIniDataParser();
                IniData data = parser.ReadData(reader);

                // A missing BOOT section, missing langselect key or blank value all lead to the
                // built-in list.
                var langSelectValue = data["BOOT"]?.GetKeyData("langselect")?.Value;
                if (string.IsNullOrWhiteSpace(langSelectValue))
                {
                    Console.WriteLine("No valid langselect found in localization.ini. Using built-in language list.");
                    return DefaultLanguageDefinitions;
                }

                var definitions = new List<LanguageDefinition>();
                var seenCodes = new HashSet<string>(StringComparer.Ordinal);
                // The value is a comma-separated list of code:name pairs; for
                // "de:Deutsch,xx,:Polski,fr:" only "de" survives, since "xx" has no colon,
                // ":Polski" has an empty code and "fr:" has an empty name.
                foreach (var rawEntry in langSelectValue.Split(','))
                {
                    var separatorIndex = rawEntry.IndexOf(':');
                    if (separatorIndex <= 0 || separatorIndex == rawEntry.Length - 1)
                        continue;

                    var rawCode = rawEntry[..separatorIndex];
                    var languageName = rawEntry[(separatorIndex + 1)..].Trim();
                    // The code is normalized by the settings service, the name must not be blank
                    // after trimming, and a code already seen is dropped, keeping its first
                    // occurrence.
                    if (!LanguageSettingsService.TryNormalizeGameLanguageCode(
                            rawCode,
                            out var normalizedCode)
                        || string.IsNullOrWhiteSpace(languageName)
                        || !seenCodes.Add(normalizedCode))
                        continue;

                    definitions.Add(new LanguageDefinition(languageName, normalizedCode));
                }

                // An entry that yields no valid pair is not returned; the scan goes on and ends
                // with the built-in list.
                if (definitions.Count > 0)
                {
                    Console.WriteLine($"Loaded {definitions.Count} languages from localization.ini.");
                    return definitions;
                }
            }
        }
        catch (Exception ex)
        {
            // Archive, password or parse errors are logged and the built-in list is used.
            Console.WriteLine($"Error loading languages: {ex.Message}");
        }

        return DefaultLanguageDefinitions;
    }

    /// <summary>
    /// Runs on the UI thread and rebuilds both collections from scratch. It then selects the
    /// effective languages that App resolves from the loaded snapshot.
    /// </summary>
    private void ApplyLoadedState(
        IReadOnlyList<LanguageDefinition> languageDefinitions,
        LanguageSettingsSnapshot settings)
    {
        var effectiveSettings = App.ResolveEffectiveLanguageSettings(settings);
        Languages.Clear();
        LauncherLanguages.Clear();
        foreach (var definition in languageDefinitions)
            Languages.Add(CreateLanguageItem(definition));
        foreach (var definition in DefaultLauncherLanguageDefinitions)
            LauncherLanguages.Add(CreateLanguageItem(definition));

        // A saved game code missing from the loaded list is appended from the known list; with the
        // fallback list, a saved "it" adds Italiano at the end.
        SelectedGameLanguage = GetOrAddLanguageItem(effectiveSettings.GameLanguageCode);
        UseSameLanguageForLauncher = effectiveSettings.UseSameLanguageForLauncher;
        // With the same-language option on, the launcher selection follows the game code, not the
        // stored launcher code.
        SelectedLauncherLanguage = UseSameLanguageForLauncher
            ? GetLauncherLanguageItem(effectiveSettings.GameLanguageCode)
            : GetLauncherLanguageItem(effectiveSettings.LauncherLanguageCode);
        _effectiveLauncherLanguageCode = effectiveSettings.LauncherLanguageCode;
        _languageViewHost.UpdateLanguageFlag(effectiveSettings.GameLanguageCode);
        _languageViewHost.EvaluateRegionalInfoBar();
        // Saving is allowed according to the raw snapshot's status, not the resolved settings.
        _canSaveSettings = settings.SourceStatus != LanguageSettingsSourceStatus.Unreadable;
        // Marked initialized last, so CanApply turns true only once the selections are in place.
        SetInitialized(true);
    }

    /// <summary>
    /// Finds the game item by code, or creates it from the known list and appends it so that it can
    /// be selected.
    /// </summary>
    private LanguageItem GetOrAddLanguageItem(string languageCode)
    {
        var existing = Languages.FirstOrDefault(item => item.LanguageCode == languageCode);
        if (existing != null)
            return existing;

        var definition = KnownLanguageDefinitions.First(item => item.LanguageCode == languageCode);
        var item = CreateLanguageItem(definition);
        Languages.Add(item);
        return item;
    }

    /// <summary>
    /// Same lookup for the launcher list; an unknown code throws from First.
    /// </summary>
    private LanguageItem GetLauncherLanguageItem(string languageCode)
    {
        var existing = LauncherLanguages.FirstOrDefault(item => item.LanguageCode == languageCode);
        if (existing != null)
            return existing;

        var definition = KnownLanguageDefinitions.First(item => item.LanguageCode == languageCode);
        var item = CreateLanguageItem(definition);
        LauncherLanguages.Add(item);
        return item;
    }

    private LanguageItem CreateLanguageItem(LanguageDefinition definition)
    {
        return new LanguageItem
        {
            LanguageName = definition.LanguageName,
            LanguageCode = definition.LanguageCode,
            FlagImage = _flagImageLoader(definition.LanguageCode)
        };
    }

    /// <summary>
    /// Maps the code to a flag file name through the settings service and loads that PNG from the
    /// SoltaLor assets.
    /// </summary>
    private static Bitmap LoadFlagImage(string languageCode)
    {
        var flagName = LanguageSettingsService.GetFlagName(languageCode);
        var avaloniaUri = new Uri($"avares://SoltaLor/Assets/Flags/{flagName}.png");
        using var stream = AssetLoader.Open(avaloniaUri, null);
        return new Bitmap(stream);
    }

    /// <summary>
    /// Readiness is checked before the saving flag, so an unready view returns NotReady even while
    /// a save runs.
    /// </summary>
    internal async Task<LanguageSaveResult> SaveLanguageSettingsAsync()
    {
        if (!_isInitialized || !_canSaveSettings
                            || SelectedGameLanguage == null
                            || (!UseSameLanguageForLauncher && SelectedLauncherLanguage == null))
        {
            return LanguageSaveResult.NotReady();
        }

        if (_isSaving)
            return LanguageSaveResult.InProgress();

        // Disables interaction and closing for the whole save; the finally block re-enables them
        // on the UI thread.
        SetSaving(true);
        try
        {
            // Codes are read before the background save; with the same-language option on, the
            // launcher gets the game code.
            var gameLanguageCode = SelectedGameLanguage.LanguageCode;
            var launcherLanguageCode = UseSameLanguageForLauncher
                ? gameLanguageCode
                : SelectedLauncherLanguage!.LanguageCode;

            LanguageSaveResult result;
            try
            {
                result = await Task.Run(() => _languageSettingsService.Save(
                        gameLanguageCode,
                        launcherLanguageCode,
                        UseSameLanguageForLauncher));
            }
            catch (Exception saveError)
            {
                Console.WriteLine($"[LanguageViewModel] Failed to save language settings: {saveError.Message}");
                await UserFacingErrorService.Default.ReportAsync(new UserFacingErrorRequest(
                    Category: "LanguageSettingsSaveFailed",
                    Title: Resources.ErrorText,
                    Message: string.Empty,
                    Exception: saveError,
                    DiagnosticEntryPrefix: "language_settings"));
                // A thrown save becomes a WriteFailed result; it returns early, but the finally
                // block still clears the saving state.
                result = new LanguageSaveResult(
                    LanguageSaveStatus.WriteFailed,
                    gameLanguageCode,
                    launcherLanguageCode,
                    false);
                return result;
            }

            if (!result.Succeeded)
            {
                // An unsuccessful status is reported to the user only when the result asks for it.
                if (result.ShouldShowError)
                {
                    await UserFacingErrorService.Default.ReportAsync(new UserFacingErrorRequest(
                        Category: $"LanguageSettingsSaveFailed_{result.Status}",
                        Title: Resources.ErrorText,
                        Message: string.Empty,
                        Exception: new IOException(
                            $"Language settings could not be saved. Status={result.Status}."),
                        DiagnosticEntryPrefix: "language_settings"));
                }

                return result;
            }

            // Marks a launcher change by ordinal comparison with the code in effect; going from
            // "eneu" to "de" gives true and leads to the restart prompt.
            result = result with
            {
                LauncherLanguageChanged = !string.Equals(
                    _effectiveLauncherLanguageCode,
                    result.LauncherLanguageCode,
                    StringComparison.Ordinal)
            };
            _effectiveLauncherLanguageCode = result.LauncherLanguageCode;
            // The same-language flag stored here comes from comparing the two codes, not from the
            // checkbox: "de" for both with the box cleared still records true.
            App.RememberEffectiveLanguageSettings(
                result.GameLanguageCode,
                result.LauncherLanguageCode,
                result.GameLanguageCode == result.LauncherLanguageCode,
                LanguageSettingsSourceStatus.Loaded);
            App.LanguagesChosenByPlayer = true;

            // The settings are already saved at this point, so any failure in the following UI
            // steps is only logged and the result is still returned.
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _languageViewHost.UpdateLanguageFlag(result.GameLanguageCode);
                    _languageViewHost.EvaluateRegionalInfoBar();
                });
                var restartRequested = false;
                // A restart is only offered when the launcher language changed; otherwise, or if
                // declined, the previous view comes back.
                if (result.LauncherLanguageChanged)
                    restartRequested = await _languageViewHost.RequestLauncherRestartAsync();

                if (restartRequested)
                    RestartLauncher(result);
                else
                    RestorePreviousView();
            }
            catch (Exception postSaveError)
            {
                Console.WriteLine(
                    $"[LanguageViewModel] Language settings were saved, but post-save UI handling failed: {postSaveError.Message}");
            }

            return result;
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => SetSaving(false));
        }
    }

    /// <summary>
    /// Starts a new launcher process with the chosen languages and exits this one; any failure
    /// leaves the current process running and returns to the previous view.
    /// </summary>
    private void RestartLauncher(LanguageSaveResult languages)
    {
        var executablePath = Environment.ProcessPath
                             ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(executablePath))
        {
            Console.WriteLine("[LanguageViewModel] Could not resolve launcher executable path for restart; closing dialog instead.");
            RestorePreviousView();
            return;
        }

        // The single-instance mutex is released first so the new process can take it, and it is
        // taken back if starting fails.
        App.ReleaseSingleInstanceMutexForRelaunch();
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false
            };

            // Forwards the original arguments, minus the executable path from Skip(1) and minus
            // earlier session language or install-screen arguments, so they are not repeated.
            foreach (var argument in Environment.GetCommandLineArgs()
                         .Skip(1)
                         .Where(argument =>
                             !LanguageSettingsService.IsSessionLanguageArgument(argument)
                             && !InstallScreenSessionArguments.IsSessionArgument(argument)))
            {
                startInfo.ArgumentList.Add(argument);
            }

            // When languages are kept for this session only, the chosen codes and the
            // install-screen state travel to the new process as arguments.
            if (_languageSettingsService.KeepsLanguagesForSessionOnly)
            {
                foreach (var argument in LanguageSettingsService.CreateSessionLanguageArguments(
                             languages.GameLanguageCode,
                             languages.LauncherLanguageCode))
                {
                    startInfo.ArgumentList.Add(argument);
                }

                foreach (var argument in _languageViewHost.CreateInstallScreenSessionArguments())
                    startInfo.ArgumentList.Add(argument);
            }

            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LanguageViewModel] Failed to relaunch launcher after language change: {ex.Message}");
            App.ReacquireSingleInstanceMutexAfterRelaunchFailure();
            RestorePreviousView();
            return;
        }

        // Reached only after Process.Start succeeded; ends this process with exit code 0.
        Environment.Exit(0);
    }

    private void ExecuteCloseCommand()
    {
        // Closing is ignored during a save, matching CanClose.
        if (_isSaving)
            return;

        _languageViewHost.RestorePreviousView();
    }

    private void RestorePreviousView()
    {
        _languageViewHost.RestorePreviousView();
    }

    /// <summary>
    /// Notifies only on a real change.
    /// </summary>
    private void SetInitialized(bool value)
    {
        if (_isInitialized == value)
            return;

        _isInitialized = value;
        NotifyInteractionStateChanged();
    }

    private void SetSaving(bool value)
    {
        if (_isSaving == value)
            return;

        _isSaving = value;
        NotifyInteractionStateChanged();
    }

    /// <summary>
    /// Both flags feed these three derived properties, so all three are raised together.
    /// </summary>
    private void NotifyInteractionStateChanged()
    {
        OnPropertyChanged(nameof(IsInteractionEnabled));
        OnPropertyChanged(nameof(CanClose));
        OnPropertyChanged(nameof(CanApply));
    }

    /// <summary>
    /// Pairs a display name with a language code.
    /// </summary>
    internal sealed record LanguageDefinition(string LanguageName, string LanguageCode);
}
