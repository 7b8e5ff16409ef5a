/*
 * Backs the backup and shortcut actions of the settings view. It turns backup file paths into
 * labelled list entries, runs a backup on demand and reports the result, and creates a game
 * shortcut. Each entry's label is chosen by parsing a timestamp out of the file name and, for the
 * finer-grained stamp, checking whether the name marks a damaged daily backup or a version
 * transition. Both actions use a busy flag and a disabled button, cleared in a finally block, so a
 * second click while work is pending does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using SoltaLor.Converters;
using SoltaLor.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class SettingsView : UserControl
{

    /// <summary>
    /// One shared converter instance is used both by the resource dictionary and by the resolution
    /// item template, so the two always format the same way.
    /// </summary>
    private static readonly InverseBoolConverter InverseBoolConverterResource = new();
    private static readonly ResolutionDisplayConverter ResolutionDisplayConverterResource = new();

    /// <summary>
    /// Registers the converters under the keys that markup lookups use; an existing entry under
    /// either key is replaced.
    /// </summary>
    private static void AddLayoutResources(IResourceDictionary resources)
    {
        resources["InverseBoolConverter"] = InverseBoolConverterResource;
        resources["ResolutionDisplayConverter"] = ResolutionDisplayConverterResource;
    }

    /// <summary>
    /// Each backup row shows its DisplayName trimmed with an ellipsis, and the tooltip repeats the
    /// full name so trimmed text stays readable.
    /// </summary>
    private static readonly FuncDataTemplate<BackupFile> BackupFileItemTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        textBlock.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
        return textBlock;
    });

    private static readonly FuncDataTemplate<object> ResolutionItemTemplate = new((_, _) =>
    {
        var textBlock = new TextBlock();
        // A binding with no path binds the item itself, so the converter receives the whole
        // resolution object.
        textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = ResolutionDisplayConverterResource });
        return textBlock;
    });

    /// <summary>
    /// Display model for one backup file; every property is filled once in the constructor from the
    /// path alone.
    /// </summary>
    public class BackupFile
    {
        public string FilePath { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime BackupTime { get; set; }
        public bool IsDaily { get; }
        public bool IsDamaged { get; }

        public BackupFile(string filePath)
        {
            FilePath = filePath;
            // The daily-name parse is used here only for its damaged flag; whether the name parsed
            // becomes IsDaily.
            IsDaily = SoltaLor.Services.BackupService.TryParseDailyBackupName(
            filePath,
            out _,
            out var isDamaged
            );
            IsDamaged = isDamaged;

            var fileInfo = new FileInfo(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            string timestampPart = "";

            // The checks run in order and the first match wins, so a name with the known prefix is
            // never tested against the suffixes.
            if (fileName.StartsWith("ChroniclesOfArcadiaBackup_"))
            {
                timestampPart = fileName.Substring("ChroniclesOfArcadiaBackup_".Length);
            }
            else if (fileName.EndsWith("_CoABackup"))
            {
                timestampPart = fileName.Substring(0, fileName.Length - "_CoABackup".Length);
            }
            else if (IsDamaged)
            {
                // This branch removes the length of "_CoABackup_damaged" from the end of the name
                // without checking that the name ends with that text.
                timestampPart = fileName.Substring(0, fileName.Length - "_CoABackup_damaged".Length);
            }
            else if (fileName.EndsWith("_addons"))
            {
                timestampPart = fileName.Substring(0, fileName.Length - "_addons".Length);
            }
            else if (fileName.Contains("_"))
            {
                // Fallback for any other name: everything before the last underscore is taken as
                // the stamp. A leading underscore gives index 0, which leaves the stamp empty.
                int underscoreIndex = fileName.LastIndexOf('_');
                if (underscoreIndex > 0)
                {
                    timestampPart = fileName.Substring(0, underscoreIndex);
                }
            }

            // An 18-digit stamp, seconds plus four fractional digits, matches this format. Only
            // these stamps get the damaged or version-aware label from FormatDisplayName.
            if (DateTime.TryParseExact(timestampPart, "yyyyMMddHHmmssffff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time))
            {
                BackupTime = time;
                DisplayName = FormatDisplayName(filePath, time.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else if (DateTime.TryParseExact(timestampPart, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out time))
            {
                BackupTime = time;
                DisplayName = string.Format(SoltaLor.Assets.Resources.Resources.BackupFromFormat, time.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                Console.WriteLine($"Warning: Could not parse timestamp from backup file: {fileName}");
                // MinValue marks an unparsed time, so these entries sort as the oldest when
                // ordered by BackupTime; the label falls back to the file's creation time.
                BackupTime = DateTime.MinValue;
                DisplayName = string.Format(SoltaLor.Assets.Resources.Resources.BackupFromFileDate, fileInfo.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        /// <summary>
        /// Picks the label wording in priority order: damaged daily backup, then a name that is not
        /// versioned (plain label), then a first-start backup showing only the target version, else
        /// an update backup showing both versions.
        /// </summary>
        internal static string FormatDisplayName(string filePath, string time)
        {
            if (SoltaLor.Services.BackupService.TryParseDailyBackupName(filePath, out _, out var isDamaged) && isDamaged)
            {
                return string.Format(GetLauncherResourceString("BackupDamagedFromFormat"), time);
            }

            if (!SoltaLor.Services.VersionedBackupName.TryParse(filePath, out var versionedName))
            {
                return string.Format(SoltaLor.Assets.Resources.Resources.BackupFromFormat, time);
            }

            if (versionedName.Kind == SoltaLor.Services.VersionedBackupKind.FirstStart)
            {
                return string.Format(GetLauncherResourceString("BackupBeforeFirstStartFormat"), time, versionedName.ToVersion);
            }

            return string.Format(
                GetLauncherResourceString("BackupBeforeUpdateFormat"),
                time,
                versionedName.FromVersion,
                versionedName.ToVersion
            );
        }
    }

    private async void CreateBackup_Click(object? sender, RoutedEventArgs e)
    {
        // Guards against overlapping runs; the flag is reset only in the finally block below.
        if (_isCreatingBackup) 
        {
            ShowNotification(
                Assets.Resources.Resources.ResourceManager.GetString("BackupInProgressTitle", Assets.Resources.Resources.Culture),
                Assets.Resources.Resources.ResourceManager.GetString("BackupAlreadyInProgressMessage", Assets.Resources.Resources.Culture)
            );
            return;
        }

        var button = sender as Button;

        try
        {
            _isCreatingBackup = true;
            if (button != null) button.IsEnabled = false;

            var backupService = new SoltaLor.Services.BackupService();
            bool success = await backupService.CreateBackupAsync();

            if (success)
            {
                // GetDirectoryName returns null for a null or root path, and then the service's
                // backup folder is logged instead.
                string folderPath = Path.GetDirectoryName(backupService.LastCreatedBackupPath)
                    ?? backupService.GetBackupFolderPath();
                Console.WriteLine($"[BACKUP SUCCESS] Backup saved to: {folderPath}");

                var timeSinceLastBackup = DateTime.Now - _lastBackupSuccess;
                var settingsDamage = backupService.LastBackupDamage;
                // A first-strike settings-damage report is always shown and restarts the cooldown.
                // A plain success note appears only when the cooldown has passed since the last
                // note, so quick repeat backups stay silent.
                if (settingsDamage?.FirstStrike == true)
                {
                    ShowNotification(
                        Assets.Resources.Resources.SettingsBackup,
                        FormatSettingsDamageMessage(settingsDamage.KeptBackupTime));
                    _lastBackupSuccess = DateTime.Now;
                }
                else if (timeSinceLastBackup.TotalSeconds >= BACKUP_SUCCESS_COOLDOWN_SECONDS)
                {
                    ShowNotification(Assets.Resources.Resources.BackupSuccess, Assets.Resources.Resources.BackupCreatedSuccessfully);
                    _lastBackupSuccess = DateTime.Now;
                }
                // The list reloads after every successful backup, even when no notification was
                // shown.
                LoadBackupList();
            }
            else
            {
                MainViewModel.RaiseShowMessageBoxRequested(
                    Assets.Resources.Resources.BackupError,
                    Assets.Resources.Resources.ResourceManager.GetString("FailedToCreateBackupPleaseTryAgain", Assets.Resources.Resources.Culture));
            }
        }
        catch (Exception ex)
        {
            // The window is passed as a callback, so the main window is looked up only when the
            // dialog opens; it can be null outside a classic desktop lifetime.
            await SoltaLor.Services.UserFacingErrorService.Default.ShowDialogAsync(
                new SoltaLor.Services.UserFacingErrorRequest(
                    Category: "BackupCreationFailed",
                    Title: Assets.Resources.Resources.BackupError,
                    Message: GetLauncherResourceString("BackupCreationFailedUserMessage"),
                    Exception: ex,
                    DiagnosticEntryPrefix: "settings_backup"),
                () =>
                    (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        }
        finally
        {
            _isCreatingBackup = false;
            if (button != null) button.IsEnabled = true;
        }
    }

    /// <summary>
    /// The desktop flag selects exactly one target: true makes a desktop shortcut, false a Start
    /// menu shortcut.
    /// </summary>
    private async Task CreateShortcutAsync(Button? button, bool desktop, string createdMessage, string failedMessage)
    {
        if (_isCreatingShortcut) return;
        _isCreatingShortcut = true;
        if (button != null) button.IsEnabled = false;
        try
        {
            // The game folder is the running executable's directory, falling back to the app base
            // directory when ProcessPath is null.
            string gameFolder = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            // If client.exe is missing, no shortcut is attempted and the failure message is shown.
            bool created = File.Exists(Path.Combine(gameFolder, "client.exe"));
            if (created)
            {
                var shortcutService = new GameInstallShortcutService(new InstallLogClient(), null, null, null, null);
                // The development-folder check runs on the thread pool, off the UI thread.
                bool isDevWorkspace = await Task.Run(() =>
                    GameInstallShortcutService.IsDevelopmentClientFolder(gameFolder));
                created = await shortcutService.CreateBestEffortAsync(
                    targetPath: gameFolder,
                    createDesktopShortcut: desktop,
                    createStartMenuShortcut: !desktop,
                    installLogMode: InstallLogMode.Local,
                    source: "Settings",
                    developmentClient: isDevWorkspace);
            }

            ShowNotification("Chronicles of Arcadia", created ? createdMessage : failedMessage);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported with the same failure message, so the caller's
            // await does not fault from this body.
            Console.WriteLine($"[CreateShortcut] {ex}");
            ShowNotification("Chronicles of Arcadia", failedMessage);
        }
        finally
        {
            _isCreatingShortcut = false;
            if (button != null) button.IsEnabled = true;
        }
    }
}
