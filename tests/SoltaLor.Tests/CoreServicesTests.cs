/*
 * Tests several launcher services directly against files on disk: the patch chain planner and
 * patch log reader, the launcher updater's MD5 check and startup cleanup, the game uninstaller,
 * and the interface settings backup. Each test instance gets a fresh temp folder, plus a folder
 * under local application data for the uninstaller. Dispose deletes both and ignores IO errors, so
 * a file still held open does not fail the run. MakeGameFolder builds the client.exe, fdb/data.fdb
 * and MelroTra.ini layout these tests use as a game folder. The uninstall and backup services
 * receive delegates for paths, clocks and side effects, so the tests decide every location those
 * services touch.
 */
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// Fixed hex strings used only as hash values in patch entries and as a hash no test file
    /// matches, so verifying against Md5A must fail.
    /// </summary>
    private const string Md5A = "0123456789ABCDEF0123456789ABCDEF";
    private const string Md5B = "FEDCBA9876543210FEDCBA9876543210";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "soltalor-core-" + Guid.NewGuid().ToString("N"));
    // The uninstaller refuses folders inside the temp folder (where a clone may lie), so its test
    // folders lie in the user's local application data.
    private readonly string _uninstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "soltalor-tests", "uninstall-" + Guid.NewGuid().ToString("N"));

    public CoreServicesTests()
    {
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(_uninstallRoot);
    }

    public void Dispose()
    {
        foreach (string folder in new[] { _root, _uninstallRoot })
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    private string MakeGameFolder(string root, string name)
    {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(Path.Combine(folder, "fdb"));
        File.WriteAllText(Path.Combine(folder, "client.exe"), "client");
        File.WriteAllText(Path.Combine(folder, "fdb", "data.fdb"), "data");
        File.WriteAllText(Path.Combine(folder, "MelroTra.ini"), "[Locale]\nLanguage=eneu\n");
        return folder;
    }

    [Fact]
    public void PatchPlan_WalksTheChainInOrder_AndRefusesAGap()
    {
        // Keys are the current version, and values give the version a patch leads to, its file
        // name and its hash. The entries are listed out of order to show that the plan follows
        // Target links, not insertion order: 1.0.0.1.en leads to 1.0.0.2.en, which leads to
        // 1.0.0.3.en, which has no entry, so the plan holds two files.
        var updates = new Dictionary<string, (string Target, string FileName, string Md5)>
        {
            ["1.0.0.2.en"] = ("1.0.0.3.en", "patch_1.0.0.2.en_1.0.0.3.en.exe", Md5B),
            ["1.0.0.1.en"] = ("1.0.0.2.en", "patch_1.0.0.1.en_1.0.0.2.en.exe", Md5A),
        };

        var plan = PatchUpdateSafeguard.BuildSafePatchPlan("1.0.0.1.en", updates);

        Assert.True(plan.IsValid, plan.Error);
        Assert.Equal(
            new[] { "patch_1.0.0.1.en_1.0.0.2.en.exe", "patch_1.0.0.2.en_1.0.0.3.en.exe" },
            plan.Files);

        // Starting from 1.0.0.0.en now leads to 1.0.0.1.en, which no longer has an entry, while
        // entries for 1.0.0.2.en and 1.0.0.4.en remain unreached. The plan must be invalid and
        // empty, rather than holding just the first file.
        updates.Remove("1.0.0.1.en");
        updates["1.0.0.0.en"] = ("1.0.0.1.en", "patch_1.0.0.0.en_1.0.0.1.en.exe", Md5A);
        updates["1.0.0.4.en"] = ("1.0.0.5.en", "patch_1.0.0.4.en_1.0.0.5.en.exe", Md5A);
        var gap = PatchUpdateSafeguard.BuildSafePatchPlan("1.0.0.0.en", updates);

        Assert.False(gap.IsValid);
        Assert.Empty(gap.Files);
    }

    [Fact]
    public void PatchLog_SessionWithSuccessButNoExitCode_CountsAsInterrupted()
    {
        const string patch = "patch_1.0.0.1.en_1.0.0.2.en.exe";
        // The log names the patch file and records a success line, but has no exit code line, and
        // that combination must count as interrupted.
        File.WriteAllText(
            Path.Combine(_root, "patchlog.txt"),
            $"Log Intital\nPatchFile=[C:\\Game\\{patch}]\nUpgrade update.inf\nPatch Success(1.0.0.2.en)\n");

        Assert.True(PatchUpdateSafeguard.WasPatchSessionInterrupted(_root, patch));
    }

    [Fact]
    public void LauncherUpdate_Md5Check_AcceptsOnlyTheMatchingFile()
    {
        string file = Path.Combine(_root, "LauncherUpdater.exe.tmp");
        File.WriteAllText(file, "updater");
        using var service = new LauncherUpdateService();

        // The MD5 of "updater"; the metadata's case does not matter.
        Assert.True(service.VerifyMd5(file, "878ec3cebea5b2c1ee4c0becdb00d3d3"));
        Assert.False(service.VerifyMd5(file, Md5A));
        // A file that does not exist gives false rather than an exception.
        Assert.False(service.VerifyMd5(Path.Combine(_root, "missing.exe"), Md5A));
    }

    [Fact]
    public void LauncherUpdate_StartupCleanup_RemovesLeftoversOnlyInAGameFolder()
    {
        string game = MakeGameFolder(_root, "game");
        // Two leftovers plus Launcher.exe; the next call passes Launcher.exe as the launcher's own
        // path, so that file must stay.
        foreach (string name in new[] { "LauncherUpdater.exe.tmp", "update_success.marker", "Launcher.exe" })
        {
            File.WriteAllText(Path.Combine(game, name), name);
        }

        // The result counts the files removed: 2 here, the .tmp file and the marker.
        int removed = LauncherUpdateService.CleanupOnStartup(game, Path.Combine(game, "Launcher.exe"));

        Assert.Equal(2, removed);
        Assert.False(File.Exists(Path.Combine(game, "LauncherUpdater.exe.tmp")));
        Assert.True(File.Exists(Path.Combine(game, "Launcher.exe")));

        // A folder without a game is not the launcher's to clean.
        string setup = Path.Combine(_root, "setup");
        Directory.CreateDirectory(setup);
        File.WriteAllText(Path.Combine(setup, "update_success.marker"), "x");
        // Passing null as the launcher path is accepted; the folder has no game files, so nothing
        // is removed and the count is 0.
        Assert.Equal(0, LauncherUpdateService.CleanupOnStartup(setup, null));
        Assert.True(File.Exists(Path.Combine(setup, "update_success.marker")));
    }

    /// <summary>
    /// Every location the uninstaller could reach is redirected into _uninstallRoot: special
    /// folders and AppData under "home", and the launcher under "elsewhere". The final two
    /// arguments are a no-op action and a predicate that returns true.
    /// </summary>
    private GameUninstallService CreateUninstallService()
    {
        var pathService = new InstallPathService();
        string home = Path.Combine(_uninstallRoot, "home");
        return new GameUninstallService(
            pathService,
            new GameUninstallRegistrationService(pathService, new WindowsUninstallEntryStore()),
            new GameInstallLocationService(
                pathService,
                () => Path.Combine(home, "AppData"),
                () => Path.Combine(_uninstallRoot, "elsewhere", "Launcher.exe"),
                () => Path.Combine(_uninstallRoot, "elsewhere")),
            specialFolder => Path.Combine(home, specialFolder.ToString()),
            () => Path.Combine(_uninstallRoot, "elsewhere", "Launcher.exe"),
            _ => { },
            _ => true);
    }

    [Fact]
    public async Task Uninstall_RemovesTheGameFilesThePlanNames_AndKeepsForeignOnes()
    {
        string game = MakeGameFolder(_uninstallRoot, "Game");
        File.WriteAllText(Path.Combine(game, "Launcher.exe"), "launcher");
        File.WriteAllText(Path.Combine(game, "notes-of-the-player.txt"), "mine");
        var service = CreateUninstallService();

        // Prepare works out the plan before anything is deleted; if it cannot proceed, the refusal
        // is shown in the assert message.
        var plan = service.Prepare(game);
        Assert.True(plan.CanProceed, plan.Refusal.ToString());
        Assert.Equal(game, plan.InstallPath);

        var result = await service.UninstallAsync(plan, false, null);

        Assert.True(result.Success, result.Error);
        Assert.False(File.Exists(Path.Combine(game, "client.exe")));
        Assert.False(Directory.Exists(Path.Combine(game, "fdb")));
        // The player's own text file survives, while the game files and the fdb folder are gone.
        Assert.True(File.Exists(Path.Combine(game, "notes-of-the-player.txt")));
    }

    [Fact]
    public async Task Uninstall_RefusesAFolderWithoutGame()
    {
        string other = Path.Combine(_uninstallRoot, "Letters");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "letter.txt"), "x");
        var service = CreateUninstallService();

        var plan = service.Prepare(other);
        // UninstallAsync is still called with the refused plan, to show that it reports failure
        // and leaves the letter in place.
        var result = await service.UninstallAsync(plan, true, null);

        Assert.Equal(GameUninstallRefusal.NotAGameFolder, plan.Refusal);
        Assert.False(result.Success);
        Assert.True(File.Exists(Path.Combine(other, "letter.txt")));
    }

    [Fact]
    public async Task Backup_CreatedListedAndRestored()
    {
        string settings = Path.Combine(_root, "Interface");
        string backups = Path.Combine(_root, "Interface Backup");
        Directory.CreateDirectory(Path.Combine(settings, "Char"));
        File.WriteAllText(Path.Combine(settings, "SaveVariables.lua"), "Settings = { volume = 3 }\n");
        File.WriteAllText(Path.Combine(settings, "Char", "SaveVariables.lua"), "Bags = { 1 }\n");
        // A fixed clock fixes the backup's name, which TryParseDailyBackupName reads back. Moving
        // now forward a day lets a second backup be made alongside the first.
        var now = new DateTime(2024, 5, 6, 7, 8, 9);
        // The delegates supply the settings folder, the list of backup folders and the clock; the
        // last one replaces a wait with an already completed task so the test does not pause.
        var service = new BackupService(
            () => settings, () => new[] { backups }, null, () => now, null,
            (_, _) => Task.CompletedTask);

        Assert.True(await service.CreateBackupAsync());
        // Assert.Single both checks that exactly one backup exists and returns its path.
        string backup = Assert.Single(service.EnumerateBackupFiles());
        Assert.True(BackupService.TryParseDailyBackupName(backup, out _, out bool damaged));
        Assert.False(damaged);

        // One file is overwritten and the other deleted, so the restore must rewrite one file and
        // recreate the other.
        File.WriteAllText(Path.Combine(settings, "SaveVariables.lua"), "broken");
        File.Delete(Path.Combine(settings, "Char", "SaveVariables.lua"));
        Assert.True(service.RestoreBackup(backup));

        Assert.Equal("Settings = { volume = 3 }\n", File.ReadAllText(Path.Combine(settings, "SaveVariables.lua")));
        Assert.Equal("Bags = { 1 }\n", File.ReadAllText(Path.Combine(settings, "Char", "SaveVariables.lua")));

        // A value on the line after its "=" is a whole statement, so the next day's backup is not damaged.
        File.WriteAllText(Path.Combine(settings, "SaveVariables.lua"), "Volume =\n3\n");
        now = now.AddDays(1);
        Assert.True(await service.CreateBackupAsync());
        // A null LastBackupDamage means the second backup found nothing damaged.
        Assert.Null(service.LastBackupDamage);
    }
}
