/*
 * Models one addon entry for the addon lists. Plain data properties fill the card, while
 * change-notifying properties (tags, author role, processing, install and update flags) drive the
 * bound view. Each Addon holds its parent AddonsViewModel, which supplies the button texts, the
 * CanManageAddons gate for the remove and update commands, and the installed and to-download
 * collections the addon moves between. Updating is handed to the injected UpdateFunc. Removing
 * runs a chain of readiness checks, takes the settings-folder lock, deletes each module folder
 * through a retry policy, cleans saved variables only for folders that went away, then reports
 * failures and moves the addon between lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IniParser;
using IniParser.Model;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using SoltaLor.Services;
using Avalonia.Media.Imaging;
using SoltaLor.Assets.Resources;
using SoltaLor.Views;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// Plain data row tying an addon id to a tag id, together with the tag's display name, color
    /// string and description; setting its properties raises no change notifications.
    /// </summary>
    public class AddonTag
    {
        public int AddonId { get; set; }
        public int TagId { get; set; }
        public string TagName { get; set; }
        public string ColorHex { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Carrier for the outcome of matching an addon's modules against folders: both lists start
    /// empty rather than null, and HasMatch and RequiresMigration are plain flags set independently
    /// of the lists.
    /// </summary>
    public class ModuleMatchResult
    {
        public bool HasMatch { get; set; }
        public List<string> MatchedFolders { get; set; } = new List<string>();
        public List<string> OldModules { get; set; } = new List<string>();
        public bool RequiresMigration { get; set; }
    }
    /// <summary>
    /// One instance backs one addon card and must be built with a non-null parent, since the text
    /// properties, the command gates and removal all read through _parentViewModel.
    /// </summary>
    public class Addon : INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        private readonly AddonsViewModel _parentViewModel;

        private Bitmap _imageBitmap;
        /// <summary>
        /// Name and the other auto-properties raise no change notifications, so changes made after
        /// binding do not reach the view through PropertyChanged.
        /// </summary>
        public string Name { get; set; }
        public string DownloadUrl { get; set; }
        public string IconUrl { get; set; }
        /// <summary>
        /// Raises a notification on every set, even when the same instance is assigned again, and
        /// does not dispose the previous bitmap; only Dispose releases it.
        /// </summary>
        public Bitmap ImageBitmap
        {
            get => _imageBitmap;
            set
            {
                _imageBitmap = value;
                OnPropertyChanged(nameof(ImageBitmap));
            }
        }
        public int DownloadCount { get; set; }
        public string Summary { get; set; }
        public DateTime LatestReleaseDate { get; set; }
        public string WebsiteUrl { get; set; }
        public List<Category> Categories { get; set; } = new List<Category>();

        public ICommand DownloadCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public int VersionInSecondsSinceEpoch { get; set; }
        public ICommand UpdateCommand { get; set; }

        /// <summary>
        /// UpdateAddon invokes this with the current instance and returns its task unchanged, so it
        /// must be assigned before UpdateCommand runs.
        /// </summary>
        internal Func<Addon, Task<AddonUpdateResult>> UpdateFunc { get; set; }
        public DateTime DateCreated {  get; set; }
        public int ModId {  get; set; }
        public int FileId { get; set; }
        public string FileName {  get; set; }
        public long AuthorId {  get; set; }
        public string AuthorName { get; set; }
        public string AuthorUrl { get; set; }
        private AddonAuthorRole _authorRole;
        /// <summary>
        /// Only a real change raises notifications, and it also raises them for the two derived
        /// flags, because those are computed from the role on each read.
        /// </summary>
        public AddonAuthorRole AuthorRole
        {
            get => _authorRole;
            set
            {
                if (_authorRole != value)
                {
                    _authorRole = value;
                    OnPropertyChanged(nameof(AuthorRole));
                    OnPropertyChanged(nameof(AuthorIsGameMaster));
                    OnPropertyChanged(nameof(AuthorIsTeamMember));
                }
            }
        }

        public bool AuthorIsGameMaster => AuthorRole == AddonAuthorRole.GameMaster;
        public bool AuthorIsTeamMember => AuthorRole == AddonAuthorRole.Team;
        public string FileSize { get; set; }
        public bool IsFromCurseForge { get; set; }

        private ObservableCollection<AddonTag> _tags = new ObservableCollection<AddonTag>();

        /// <summary>
        /// HasTags is notified only when the whole collection is replaced; adding or removing items
        /// in the current collection raises the collection's own events but not HasTags.
        /// </summary>
        public ObservableCollection<AddonTag> Tags
        {
            get => _tags;
            set
            {
                _tags = value;
                OnPropertyChanged(nameof(Tags));
                OnPropertyChanged(nameof(HasTags));
            }
        }

        public bool HasTags => Tags.Count > 0;

        private int? _tagId;
        private string _tagName;
        private string _tagColorHex;
        private string _tagDescription;

        /// <summary>
        /// HasTag is derived from this value being non-null, so the setter notifies it too; the
        /// name, color and description setters notify only themselves.
        /// </summary>
        public int? TagId
        {
            get => _tagId;
            set
            {
                _tagId = value;
                OnPropertyChanged(nameof(TagId));
                OnPropertyChanged(nameof(HasTag));
            }
        }
        public string TagName
        {
            get => _tagName;
            set
            {
                _tagName = value;
                OnPropertyChanged(nameof(TagName));
            }
        }

        public string TagColorHex
        {
            get => _tagColorHex;
            set
            {
                _tagColorHex = value;
                OnPropertyChanged(nameof(TagColorHex));
            }
        }

        public string TagDescription
        {
            get => _tagDescription;
            set
            {
                _tagDescription = value;
                OnPropertyChanged(nameof(TagDescription));
            }
        }

        public bool HasTag => TagId.HasValue;

        private bool _isRecommended;

        public bool IsRecommended
        {
            get => _isRecommended;
            set
            {
                _isRecommended = value;
                OnPropertyChanged(nameof(IsRecommended));
            }
        }

        private bool _requiresMigration;

        public bool RequiresMigration
        {
            get => _requiresMigration;
            set
            {
                _requiresMigration = value;
                OnPropertyChanged(nameof(RequiresMigration));
            }
        }


        /// <summary>
        /// These are read through the parent on each access, so they follow its current texts, but
        /// this object raises no notification when those texts change.
        /// </summary>
        public string DownloadText => _parentViewModel.DownloadText;
        public string DeleteText => _parentViewModel.DeleteText;
        public string UpdateText => _parentViewModel.UpdateText;
        public string ChangelogText => _parentViewModel.ChangelogText;
        /// <summary>
        /// Built by appending /files/ and the file id to WebsiteUrl; for example a FileId of 1234
        /// yields WebsiteUrl followed by "/files/1234", and a null WebsiteUrl leaves just
        /// "/files/1234".
        /// </summary>
        public string ChangelogUrl => $"{this.WebsiteUrl}/files/{this.FileId}";

        /// <summary>
        /// Kept separate from Modules; removal deletes folders and cleans saved variables only for
        /// the names in Modules.
        /// </summary>
        public List<string> OldModules { get; set; } = new List<string>();
        private List<string> _modules;
        private bool _isProcessing;
        private bool _canUpdate;
        private bool _isDownloaded;

        /// <summary>
        /// Gets or sets the module names that are part of this addon.
        /// A single addon can contain multiple modules (i.e., folders) inside it.
        /// </summary>
        public List<string> Modules
        {
            get => _modules;
            set
            {
                _modules = value;
                OnPropertyChanged(nameof(Modules));
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsProcessing));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an update is available for the addon.
        /// </summary>
        public bool CanUpdate
        {
            get => _canUpdate;
            set
            {
                // Equal values are ignored, so repeated assignments of the same flag raise no
                // notifications; IsDownloaded below follows the same rule.
                if (_canUpdate != value)
                {
                    _canUpdate = value;
                    OnPropertyChanged(nameof(CanUpdate));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the addon is installed.
        /// </summary>
        public bool IsDownloaded
        {
            get => _isDownloaded;
            set
            {
                if (_isDownloaded != value)
                {
                    _isDownloaded = value;
                    OnPropertyChanged(nameof(IsDownloaded));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Wires RemoveCommand and UpdateCommand with a can-execute check that reads the parent's
        /// CanManageAddons each time it is evaluated; DownloadCommand is not set here and stays
        /// null until assigned.
        /// </summary>
        public Addon(AddonsViewModel parentViewModel)
        {
            _parentViewModel = parentViewModel;
            this.RemoveCommand = new AsyncRelayCommand(() => RemoveAddonAsync(), () => _parentViewModel.CanManageAddons);
            this.UpdateCommand = new AsyncRelayCommand(async () => { await UpdateAddon(); },() => _parentViewModel.CanManageAddons);
        }

        /// <summary>
        /// Trims the addon name and runs the update function for this addon.
        /// </summary>
        /// <returns>A task whose result is the AddonUpdateResult produced by the update function.</returns>
        internal Task<AddonUpdateResult> UpdateAddon()
        {
            // Trims stray whitespace from Name before handing this instance to UpdateFunc; a null
            // Name or a null UpdateFunc throws here instead of reaching the update code.
            this.Name = this.Name.Trim();
            return UpdateFunc.Invoke(this);
        }

        /// <summary>
        /// Returns false after showing the addons-disabled message box on the UI thread, so each
        /// caller can stop with a single check.
        /// </summary>
        private async Task<bool> EnsureAddonsEnabledAsync()
        {
            if (_parentViewModel.IsAddonsDisabled())
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    MainViewModel.RaiseShowMessageBoxRequested(
                        Resources.AddonsDisabled,
                        Resources.AddonsDisabledMessage));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removal stops at the first gate that returns false, in this order: pending addon
        /// changes, game client readiness, the addons-enabled setting, then client readiness again.
        /// None of these early returns touches IsProcessing, so a refused removal leaves the card
        /// unchanged.
        /// </summary>
        private async Task RemoveAddonAsync()
        {
            if (!await _parentViewModel.EnsureAddonChangesAvailableAsync())
            {
                return;
            }

            if (!await _parentViewModel.EnsureGameClientsReadyForUserOperationAsync())
            {
                return;
            }

            if (!await EnsureAddonsEnabledAsync())
            {
                return;
            }

            if (!await _parentViewModel.EnsureGameClientsReadyForUserOperationAsync())
            {
                return;
            }

            // Set before the lock is awaited so the card shows progress during the wait; the
            // finally block clears it on every exit path, including the early returns inside the
            // try.
            IsProcessing = true;
            try
            {
                // Lock settings folder during removal preparation.
                using var settingsLock = await BackupService.LockSettingsFolderAsync();
                // The enabled and client checks are repeated once the lock is held, so a change
                // that happened while waiting for the lock still cancels the removal before any
                // folder is touched.
                if (!await EnsureAddonsEnabledAsync() || !await _parentViewModel.EnsureGameClientsReadyForUserOperationAsync())
                {
                    return;
                }

                // anyFailures covers both locked folders and deletion errors; lockedFolders and
                // failedFolders keep the two kinds apart so the cleanup, dialogs and list moves
                // below can treat them differently.
                bool anyFailures = false;
                var lockedFolders = new List<string>();
                var removalErrors = new List<Exception>();
                var failedFolders = new List<string>();

                // Delete all the addon folders
                var addonNames = new HashSet<string>();
                // Modules must be non-null here. Names are trimmed before use, and a folder that
                // does not exist is neither deleted nor counted as a failure, so its saved
                // variables are still cleaned up below.
                foreach (var moduleName in this.Modules)
                {
                    var normalizedName = moduleName.Trim();
                    // Track addon names for SaveVariables cleanup
                    addonNames.Add(normalizedName);
                    
                    var addonFolderPath = AddonsViewModel.ResolveAddonPath(normalizedName);

                    if (Directory.Exists(addonFolderPath))
                    {
                        // A folder in use is not attempted at all; it is recorded as locked and
                        // named later in the in-use dialog.
                        if (FileUtilities.IsDirectoryLocked(addonFolderPath))
                        {
                            anyFailures = true;
                            lockedFolders.Add(normalizedName);
                            continue;
                        }

                        try
                        {
                            // Use retry policy for directory deletion
                            await RetryPolicies.CreateFileOperationRetryPolicy(3)
                                .ExecuteAsync(async () =>
                                {
                                    // Ensure no read-only attribute on directory and files
                                    SetAttributesNormal(addonFolderPath);
                                    // Clearing attributes first matters because a read-only file
                                    // inside the tree can make the recursive delete fail; the
                                    // whole clear, delete and delay step runs again on each retry.
                                    Directory.Delete(addonFolderPath, true);
                                    
                                    // Small delay to let Windows release handles
                                    await Task.Delay(100);
                                });
                        }
                        catch (Exception ex)
                        {
                            // Errors from the retry policy count as failures; the folder is
                            // not added to lockedFolders, but its saved variables are kept.
                            anyFailures = true;
                            removalErrors.Add(ex);
                            failedFolders.Add(normalizedName);
                            Console.WriteLine($"Failed to delete addon directory: {ex.Message}");
                        }
                    }
                }

                // Clean up SaveVariables files for removed addons
                // Only do this if we actually succeeded in removing at least some addon files
                if (!anyFailures || (lockedFolders.Count < this.Modules.Count))
                {
                    var backupService = new BackupService();
                    foreach (var addonName in addonNames)
                    {
                        // Only cleanup if this addon's folder was actually removed
                        if (!lockedFolders.Contains(addonName) && !failedFolders.Contains(addonName))
                        {
                            // Only the returned count is used, to write a console line when it is
                            // above zero.
                            var removedCount = backupService.CleanupAddonSaveVariables(addonName);
                            if (removedCount > 0)
                            {
                                Console.WriteLine($"Removed {removedCount} SaveVariables files for addon {addonName}");
                            }
                        }
                    }
                }

                // Release settings lock
                settingsLock.Dispose();

                // The settings lock is released before this point, so the error report and the
                // dialogs below run without holding the settings folder. Deletion exceptions are
                // wrapped in one AggregateException with the addon name and the number of failed
                // operations; locked folders are not part of this report.
                if (removalErrors.Count > 0)
                {
                    await UserFacingErrorService.Default.ReportAsync(new UserFacingErrorRequest(
                        "AddonRemovalFailed",
                        Resources.ResourceManager.GetString("Addons_RemovalFailedTitle", Resources.Culture) ?? string.Empty,
                        string.Empty,
                        new AggregateException($"Failed to remove addon '{Name}'.", removalErrors),
                        "addon_removal",
                        $"addon={Name}{Environment.NewLine}failed_operations={removalErrors.Count}"));
                }

                // Show error if some folders couldn't be removed
                if (lockedFolders.Count > 0)
                {
                    // Lists the locked module names joined by commas in the in-use dialog.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        MainViewModel.RaiseShowMessageBoxRequested(
                            Resources.ResourceManager.GetString("Addons_FilesInUseTitle", Resources.Culture),
                            string.Format(Resources.ResourceManager.GetString("Addons_CouldNotRemoveAddonFoldersInUseMessageFormat", Resources.Culture), Name, string.Join(", ", lockedFolders))));
                    
                    // If ALL folders are locked, stop here - don't update UI
                    if (lockedFolders.Count == this.Modules.Count)
                    {
                        // Returning here also skips the list moves and ApplySearchFilter;
                        // IsProcessing is still reset by the finally block.
                        return;
                    }
                }

                // The generic failure dialog appears only when no folder was locked, so a single
                // removal never shows both dialogs.
                if (removalErrors.Count > 0 && lockedFolders.Count == 0)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        MainViewModel.RaiseShowMessageBoxRequested(
                            Resources.ResourceManager.GetString("Addons_RemovalFailedTitle", Resources.Culture),
                            string.Format(Resources.ResourceManager.GetString("Addons_RemovalFailedMessageFormat", Resources.Culture), Name)));
                }

                // Full success resets the install and update flags and moves the addon from the
                // installed list to the download list, notifying the parent after each collection
                // change. Otherwise the addon still moves whenever fewer folders were locked than
                // there are modules, which includes runs where every failure was a deletion error,
                // but IsDownloaded and CanUpdate keep their values.
                if (!anyFailures)
                {
                    IsDownloaded = false;
                    CanUpdate = false;
                    
                    _parentViewModel.InstalledAddons.Remove(this);
                    _parentViewModel.NotifyInstalledAddonsHasItemsChanged();
                    _parentViewModel.ToDownloadAddons.Add(this);
                    _parentViewModel.NotifyToDownloadAddonsHasItemsChanged();
                }
                else if (lockedFolders.Count < this.Modules.Count)
                {
                    // Partial success - move to download tab because at least some folders were removed
                    _parentViewModel.InstalledAddons.Remove(this);
                    _parentViewModel.NotifyInstalledAddonsHasItemsChanged();
                    _parentViewModel.ToDownloadAddons.Add(this);
                    _parentViewModel.NotifyToDownloadAddonsHasItemsChanged();
                }
                // Reapplies the parent's current filter after the collections changed; this also
                // runs after partial failures.
                _parentViewModel.ApplySearchFilter();
            }
            finally
            {
                IsProcessing = false;
            }
        }



        /// <summary>
        /// Clears attributes on the directory itself, then on its files, then recurses into each
        /// subdirectory; for a tree a/b/c.txt it clears a, a's files, b, then c.txt.
        /// </summary>
        private void SetAttributesNormal(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);

            foreach (var file in Directory.GetFiles(path))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            foreach (var dir in Directory.GetDirectories(path))
            {
                SetAttributesNormal(dir);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Later calls do nothing because of the _disposed flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    ImageBitmap?.Dispose();
                    // Setting ImageBitmap to null raises PropertyChanged while handlers are still
                    // attached, so bound views let go of the disposed bitmap before the handler
                    // list is cleared below.
                    ImageBitmap = null;

                    // Clear collections
                    Tags?.Clear();
                    // Tags is emptied but kept, so HasTags still reads false instead of throwing;
                    // Categories and Modules are set to null and must not be read afterwards.
                    Categories?.Clear();
                    Categories = null;

                    Modules?.Clear();
                    _modules = null;

                    // Clear event handlers
                    PropertyChanged = null;

                    // Clear string references
                    Name = null;
                    DownloadUrl = null;
                    IconUrl = null;
                    Summary = null;
                    WebsiteUrl = null;
                    FileName = null;
                    AuthorName = null;
                    AuthorUrl = null;
                    FileSize = null;
                    _tagName = null;
                    _tagColorHex = null;
                    _tagDescription = null;

                    // Clear command references
                    DownloadCommand = null;
                    RemoveCommand = null;
                    UpdateCommand = null;
                    // With UpdateFunc null, UpdateAddon throws if it is called after disposal.
                    UpdateFunc = null;
                }

                _disposed = true;
            }
        }
    }
}
