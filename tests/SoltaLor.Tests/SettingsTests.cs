/*
 * Tests the settings view model and view against a temporary game folder. The constructor writes
 * client.config.ini and MelroTra.ini there, and writes GameSettings.ini into the folder that
 * MelroTra.ini's InterfaceSavePath names; Dispose removes it all. Each screen is built on a
 * MainViewModel made without its constructor, then loaded and initialized in that order. The tests
 * check that values are read on open, that applying writes all three files so a fresh screen shows
 * the changes, which backup names the restore list accepts, and that a failed save keeps the
 * changes marked unsaved.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IniParser;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Xunit;

namespace SoltaLor.Tests;

// The settings screen checks the launcher version when it opens; the stand-in answers it.
[Collection("NetworkService")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// A unique folder for each test, since xUnit creates one class instance per test.
    /// </summary>
    private readonly string _gameFolder = Path.Combine(Path.GetTempPath(), "SettingsTests_" + Guid.NewGuid().ToString("N"));
    private readonly string _settingsFolder;

    public SettingsTests()
    {
        _settingsFolder = Path.Combine(_gameFolder, "Settings");
        Directory.CreateDirectory(_settingsFolder);
        // The display section fixes a 1280x720 window, and master volume 0.25 shows on screen as
        // 25.
        File.WriteAllText(Path.Combine(_gameFolder, "client.config.ini"),
            "[display]\nwindowed mode=1\nwindowed width=1280\nwindowed height=720\nfullscreen width=1920\nfullscreen height=1080\nquality=0\n" +
            "[visual detail]\nview distance step=6\n[shadows]\n[character detail]\n[visual effects]\n" +
            "[audio]\nmaster volume=0.25\n[sky]\n[rain]\n[water]\n[puddles]\n");
        // InterfaceSavePath points the game settings file at the Settings folder inside this game
        // folder.
        File.WriteAllText(Path.Combine(_gameFolder, "MelroTra.ini"),
            $"[Locale]\nLanguage=eneu\nInterfaceSavePath={_settingsFolder}\n[Launcher]\nMinimizeToTray=0\n[Renderer]\nBackend=DX11\n");
        File.WriteAllText(Path.Combine(_settingsFolder, "GameSettings.ini"), "[Game]\nMergeExtendEffect=1\nShowFarObjects=1\n");
    }

    public void Dispose()
    {
        // IOException during cleanup is swallowed so a file still held open does not fail the
        // test.
        try { Directory.Delete(_gameFolder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The settings screen of a game folder: a runtime folder (not install mode) whose files are
    /// read from and written to _gameFolder.
    /// </summary>
    private SettingsViewModel NewSettings()
    {
        // Only IntegrityReport is set on the uninitialized MainViewModel, and
        // IsInstallModeSettings is forced off through its backing field.
        var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        typeof(MainViewModel).GetField("<IntegrityReport>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(main, new IntegrityReportSession());
        var settings = new SettingsViewModel(main);
        typeof(SettingsViewModel).GetField("<IsInstallModeSettings>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(settings, false);
        settings.SettingsFileDirectory = _gameFolder;
        return settings;
    }

    private SettingsViewModel OpenSettings()
    {
        var settings = NewSettings();
        // Reads the files, then completes initialization, giving a fully opened screen without a
        // view.
        settings.LoadSettings();
        settings.CompleteInitialization();
        return settings;
    }

    [AvaloniaFact]
    public async Task SettingsScreen_OpensWithTheGameFolderValues()
    {
        var settings = NewSettings();
        var view = new SettingsView { DataContext = settings };
        // No LoadSettings call is made here, so the values must come from showing the view; the
        // loop waits up to 500 × 20 ms = 10 seconds for IsLoading to clear.
        new Window { Content = view }.Show();

        for (var wait = 0; wait < 500 && settings.IsLoading; wait++)
            await Task.Delay(20);

        Assert.False(settings.IsLoading);
        Assert.Equal(6, settings.ViewDistanceStep);
        Assert.True(view.FindControl<ScrollViewer>("VideoScrollViewer")!.IsVisible);
    }

    [AvaloniaFact]
    public void Apply_WritesTheThreeIniFiles_AndReopeningShowsTheChanges()
    {
        var settings = OpenSettings();
        Assert.Equal(6, settings.ViewDistanceStep);
        Assert.Equal(25, settings.MasterVolume, 3);
        Assert.Equal("1280x720", settings.Resolution);

        // Changes span the game's config file, the launcher's MelroTra.ini and GameSettings.ini,
        // so a second screen opened afterwards checks that each was written.
        settings.ViewDistanceStep = 9;
        settings.MasterVolume = 40;
        settings.SelectedDx11AntiAliasingIndex = 3;
        settings.MinimizeToTray = true;
        settings.MergeExtendEffects = false;
        settings.SaveSettings();

        Assert.Null(settings.MelroTraSettingsSaveError);
        Assert.Null(settings.GameSettingsSaveError);
        Assert.False(settings.HasUnsavedChanges);
        var reopened = OpenSettings();
        Assert.Equal(9, reopened.ViewDistanceStep);
        Assert.Equal(40, reopened.MasterVolume, 3);
        // Index 3 of the DX11 anti-aliasing list reads back as the SSAA method.
        Assert.Equal(SettingsViewModel.Dx11AaMethodSsaa, reopened.Dx11AntiAliasingMethod);
        Assert.Equal("1280x720", reopened.Resolution);
        Assert.True(reopened.MinimizeToTray);
        Assert.False(reopened.MergeExtendEffects);
        // Unchecking MergeExtendEffects is stored as 0 in GameSettings.ini.
        Assert.Equal("0", new FileIniDataParser().ReadFile(Path.Combine(_settingsFolder, "GameSettings.ini"))["Game"]["MergeExtendEffect"]);
    }

    [Fact]
    public void RestoreList_TakesTheDailyBackupsBackupServiceWrites()
    {
        // An 18-digit stamp with each daily suffix that BackupService uses, plus the older name
        // form with a 14-digit stamp, must all count as restorable.
        const string stamp = "202401021530451234";
        Assert.True(SettingsView.IsRestorableBackupName(stamp + BackupService.DailyBackupSuffix));
        Assert.True(SettingsView.IsRestorableBackupName(stamp + BackupService.DamagedDailyBackupSuffix));
        Assert.True(SettingsView.IsRestorableBackupName("ChroniclesOfArcadiaBackup_20240102153045"));
    }

    [AvaloniaFact]
    public void Apply_WithASettingsFolderThatCannotBeCreated_KeepsTheChangesUnsaved()
    {
        var settings = OpenSettings();
        // A plain file at the new InterfaceSavePath means the settings folder cannot be created
        // there, so saving GameSettings.ini fails with an IOException and the changes stay
        // unsaved.
        var blockingFile = Path.Combine(_gameFolder, "NotAFolder");
        File.WriteAllText(blockingFile, string.Empty);

        settings.InterfaceSavePath = blockingFile;
        settings.SaveSettings();

        Assert.IsAssignableFrom<IOException>(settings.GameSettingsSaveError);
        Assert.True(settings.HasUnsavedChanges);
    }
}
