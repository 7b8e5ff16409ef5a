/*
 * Turns add-ons on or off by renaming Interface/Addons to or from Interface/Addons_disabled, then
 * records the choice as AddonsDisabled in the [Launcher] section of MelroTra.ini. All folder work
 * goes through IAddonFolderOperations, and the public overloads pass DefaultAddonFolderOperations.
 * Every outcome, including a caught exception, becomes an AddonToggleResult whose ActualEnabled is
 * read back from the folders after the attempt. A caller therefore sees the state on disk, not the
 * state it asked for, even when a step fails halfway.
 */
using SoltaLor.ViewModels;
using IniParser.Model;
using System;
using System.IO;

namespace SoltaLor.Services;

/// <summary>
/// Immutable outcome of one toggle. The constructor is private, so instances come only from Ok or
/// Failed.
/// </summary>
public sealed class AddonToggleResult
{
    private AddonToggleResult(bool success, bool actualEnabled, AddonToggleErrorKind errorKind, Exception? exception)
    {
        Success = success;
        ActualEnabled = actualEnabled;
        ErrorKind = errorKind;
        Exception = exception;
    }

    public bool Success { get; }

    /// <summary>
    /// Read from the folders after the operation, not copied from the request. It is true only when
    /// Addons exists and Addons_disabled does not.
    /// </summary>
    public bool ActualEnabled { get; }

    public AddonToggleErrorKind ErrorKind { get; }

    public Exception? Exception { get; }

    public string? ExceptionMessage => Exception?.Message;

    /// <summary>
    /// Ok always carries ErrorKind None and no exception.
    /// </summary>
    public static AddonToggleResult Ok(bool actualEnabled)
        => new(true, actualEnabled, AddonToggleErrorKind.None, null);

    public static AddonToggleResult Failed(
        bool actualEnabled,
        AddonToggleErrorKind errorKind,
        Exception? exception = null)
        => new(false, actualEnabled, errorKind, exception);
}

/// <summary>Atomi, UI-mentes Add-on kapcsoló.</summary>
public static class AddonsToggleService
{
    public static AddonToggleResult Toggle(string appDirectory, bool enableAddons)
        => Toggle(appDirectory, enableAddons, DefaultAddonFolderOperations.Instance);

    /// <summary>
    /// Enabling renames Interface/Addons_disabled to Interface/Addons, disabling does the reverse,
    /// and the new state is then written to MelroTra.ini.
    /// </summary>
    internal static AddonToggleResult Toggle(
        string appDirectory,
        bool enableAddons,
        IAddonFolderOperations operations)
    {
        try
        {
            string interfacePath = Path.Combine(appDirectory, "Interface");
            string addonsPath = Path.Combine(interfacePath, "Addons");
            string disabledPath = Path.Combine(interfacePath, "Addons_disabled");

            // If neither folder exists, the toggle fails with NoAddonsFolder and ActualEnabled
            // false before anything on disk or in the config changes.
            if (!operations.DirectoryExists(addonsPath) && !operations.DirectoryExists(disabledPath))
                return AddonToggleResult.Failed(false, AddonToggleErrorKind.NoAddonsFolder);

            if (!operations.DirectoryExists(interfacePath))
                operations.CreateDirectory(interfacePath);

            if (enableAddons)
            {
                // When Addons_disabled is absent, add-ons are already enabled, so the rename is
                // skipped and only the config is written.
                if (operations.DirectoryExists(disabledPath))
                {
                    // Any existing Addons folder is removed first so the move has a free
                    // destination. If both folders exist, the current Addons contents are
                    // discarded in favour of Addons_disabled.
                    if (!TryDeleteDestination(addonsPath, operations, out Exception? deleteException))
                        return AddonToggleResult.Failed(
                            GetActualEnabledState(appDirectory, operations),
                            AddonToggleErrorKind.DeleteDestinationFailed,
                            deleteException);

                    if (!TryMove(disabledPath, addonsPath, operations, out Exception? moveException))
                        return AddonToggleResult.Failed(
                            GetActualEnabledState(appDirectory, operations),
                            AddonToggleErrorKind.RenameFailed,
                            moveException);
                }

                if (!TrySaveAddonsStateToConfig(appDirectory, disabled: false, out Exception? configException))
                    return AddonToggleResult.Failed(
                        GetActualEnabledState(appDirectory, operations),
                        AddonToggleErrorKind.ConfigWriteFailed,
                        configException);

                return AddonToggleResult.Ok(GetActualEnabledState(appDirectory, operations));
            }

            // Disabling mirrors enabling: an existing Addons_disabled is deleted, then Addons is
            // moved onto its name. Without an Addons folder, only the config is written.
            if (operations.DirectoryExists(addonsPath))
            {
                if (!TryDeleteDestination(disabledPath, operations, out Exception? deleteException))
                    return AddonToggleResult.Failed(
                        GetActualEnabledState(appDirectory, operations),
                        AddonToggleErrorKind.DeleteDestinationFailed,
                        deleteException);

                if (!TryMove(addonsPath, disabledPath, operations, out Exception? moveException))
                    return AddonToggleResult.Failed(
                        GetActualEnabledState(appDirectory, operations),
                        AddonToggleErrorKind.RenameFailed,
                        moveException);
            }

            // AddonsDisabled=1 is saved even when no rename took place, so the config follows the
            // request.
            if (!TrySaveAddonsStateToConfig(appDirectory, disabled: true, out Exception? configException2))
                return AddonToggleResult.Failed(
                    GetActualEnabledState(appDirectory, operations),
                    AddonToggleErrorKind.ConfigWriteFailed,
                    configException2);

            return AddonToggleResult.Ok(GetActualEnabledState(appDirectory, operations));
        }
        catch (Exception ex)
        {
            return AddonToggleResult.Failed(
                GetActualEnabledState(appDirectory, operations),
                AddonToggleErrorKind.UnexpectedError,
                ex);
        }
    }

    public static bool GetActualEnabledState(string appDirectory)
        => GetActualEnabledState(appDirectory, DefaultAddonFolderOperations.Instance);

    private static bool GetActualEnabledState(string appDirectory, IAddonFolderOperations operations)
    {
        string addonsPath = Path.Combine(appDirectory, "Interface", "Addons");
        string disabledPath = Path.Combine(appDirectory, "Interface", "Addons_disabled");
        // With both folders present, the result is false. The same is true when only
        // Addons_disabled exists.
        return operations.DirectoryExists(addonsPath) && !operations.DirectoryExists(disabledPath);
    }

    /// <summary>
    /// Returns true once the key is written. On any failure it returns false and hands back the
    /// exception. It creates MelroTra.ini when it is missing, which AddonsLayoutSettings.TrySave
    /// does not do.
    /// </summary>
    public static bool TrySaveAddonsStateToConfig(string appDirectory, bool disabled, out Exception? exception)
    {
        exception = null;

        try
        {
            // The same lock as the layout settings, so the two writers cannot overwrite each
            // other's keys in MelroTra.ini.
            return MelroTraIniService.ExecuteSynchronized(() =>
            {
                string configPath = Path.Combine(appDirectory, "MelroTra.ini");
                IniData data;
                if (File.Exists(configPath))
                {
                    // An existing file that cannot be read throws here. This keeps it from being
                    // replaced by a file that holds only this one key.
                    data = MelroTraIniService.ReadWithFallback(configPath)
                        ?? throw new InvalidDataException("Existing MelroTra.ini is unreadable; refusing to overwrite it.");
                }
                else
                {
                    data = new IniData();
                }

                // Stored as "1" for disabled and "0" for enabled.
                LanguageSettingsService.SetValue(data, "Launcher", "AddonsDisabled", disabled ? "1" : "0");
                if (!MelroTraIniService.SafeWriteIni(configPath, data))
                    throw new IOException("Failed to save MelroTra.ini.");

                return true;
            });
        }
        catch (Exception ex)
        {
            exception = ex;
            return false;
        }
    }

    private static bool TryDeleteDestination(string path, IAddonFolderOperations operations, out Exception? exception)
    {
        exception = null;
        // A missing destination needs no deletion and counts as success.
        if (!operations.DirectoryExists(path))
            return true;

        try
        {
            operations.DeleteDirectory(path);
            return true;
        }
        catch (Exception ex)
        {
            exception = ex;
            return false;
        }
    }

    private static bool TryMove(
        string sourcePath,
        string destinationPath,
        IAddonFolderOperations operations,
        out Exception? exception)
    {
        exception = null;

        try
        {
            operations.MoveDirectory(sourcePath, destinationPath);
            return true;
        }
        catch (Exception ex)
        {
            exception = ex;
            return false;
        }
    }
}
