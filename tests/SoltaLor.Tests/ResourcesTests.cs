/*
 * Checks the launcher's string resources from the code's side. Every key the code reads, whether
 * through a generated property or by string literal, must have text in the neutral resources.
 * Every listed format string must use the number of arguments its callers pass. The two static
 * tables are kept by hand, so a new literal key or a changed argument count must also be entered
 * here for the test to cover it.
 */
using System.Globalization;
using System.Reflection;
using SoltaLor.Assets.Resources;
using Xunit;

namespace SoltaLor.Tests;

/// <summary>
/// LiteralKeys covers keys without a generated property, which reflection cannot find.
/// FormatArgumentCounts maps a key to how many arguments it is formatted with. A key can be in both
/// tables, as BackupDamagedFromFormat is: the first table proves the text exists, and the second
/// proves its placeholders. Both tables are only read, never changed.
/// </summary>
public class ResourcesTests
{
    // Keys the code reads by string literal (GetString and its wrappers) that have no Designer property.
    private static readonly string[] LiteralKeys =
    {
        "Addons_AvailableAfterInstall", "Addons_CouldNotRemoveAddonFoldersInUseMessageFormat",
        "Addons_FilesInUseTitle", "Addons_RecoveryBlocksPlay", "Addons_RecoveryRequiredMessage",
        "Addons_RecoverySucceededNotification", "Addons_RemovalFailedMessageFormat",
        "Addons_RemovalFailedTitle", "Addons_UpdateFailedTitle", "Addons_UpdatesDeferredForGameLaunch",
        "AddonSettingsBackupFailedUserMessage", "AddonsOperation_GameClientCloseFailedMessage",
        "AddonsOperation_GameClientCloseFailedTitle", "AddonsOperation_GameClientRunningMultipleFormat",
        "AddonsOperation_GameClientRunningSingle", "AddonsOperation_GameClientRunningTitle",
        "AddonsToggle_DisableFailedMessage", "AddonsToggle_EnableFailedMessage", "AddonsToggle_FailedTitle",
        "Announcements_ErrorWhileLoading", "Announcements_FailedToFetch", "Announcements_NoPostsAvailable",
        "Announcements_TemporarilyUnavailableDueToMaintenance", "AutostartUpdateFailedUserMessage",
        "BackingUpSettingsBeforeUpdate", "BackupBeforeFirstStartFormat", "BackupBeforeUpdateFormat",
        "BackupCorruptedUserMessage", "BackupCreationFailedUserMessage", "BackupDamagedFromFormat",
        "BackupFilesBlockedUserMessageFormat", "BackupRestoreFailedUserMessage",
        "ConnectionBlockedByHttpsScanningFormat", "ConnectionBlockedByLocalSoftwareFormat",
        "ConnectionUnavailable", "DefaultDiamondsPromoTitle", "DefaultEventTitle", "DefaultHappyHourTitle",
        "DefaultMaintenanceTitle", "DefaultRotationPromoTitle", "DefaultWeekendPromoTitle",
        "DevCleanupFailedAccessDenied", "DownloadManualPatchesButton", "DownloadVerificationFailedUserMessage",
        "ErrorActionRetryFailedUserMessage", "Events_ErrorWhileLoadingTryAgain", "Events_FailedToFetch",
        "Events_NoPostsAvailable", "Events_TemporarilyUnavailableDueToMaintenance", "FetchingMetadataError",
        "FirstStartBackupFailedMessage", "FolderCreateFailedUserMessage", "FolderOpenFailedUserMessage",
        "GameClientLaunchAccessDeniedUserMessage", "GameClientLaunchInvalidFileUserMessage",
        "GameClientLaunchMissingUserMessage", "GameClientLaunchReasonClientMissing",
        "GameClientLaunchReasonFolderMissingFormat", "GameClientLaunchUnknownUserMessage",
        "GameCloseFailedUserMessage", "GameHostDnsFailedTooltip", "GameInstallBrowseTitle",
        "GameInstallCanceledTitle", "GameInstallClientRunning", "GameInstallExistingInstallationFound",
        "GameInstallExistingInstallationMissingLauncher", "GameInstallFolderAccessGrantButton",
        "GameInstallFolderAccessWaiting", "GameInstallFolderNotEmpty", "GameInstallHandoffPreparationFailed",
        "GameInstallHandoffUnexpectedFailure", "GameInstallHandoffUnsafePath", "GameInstallIncomplete",
        "GameInstallLauncherRunning", "GameInstallNotInstalled", "GameInstallSidebarContinue",
        "GameInstallSidebarFailed", "GameInstallSidebarInstall", "GameInstallSidebarInstalling",
        "GameInstallSidebarInstallingPercent", "GameInstallSidebarReturnTooltip",
        "GameInstallSidebarVerifyingPercent", "GameSettingsAdvanced", "GameSettingsAnisotropicFiltering",
        "GameSettingsAntiAliasingMultiplier", "GameSettingsCrowdedAreaOverride",
        "GameSettingsDisplayPerformance", "GameSettingsEffectsSkyHeader", "GameSettingsEffectsVisibility",
        "GameSettingsGrassType", "GameSettingsGroundDetailDistance", "GameSettingsHitFeedback",
        "GameSettingsImageQuality", "GameSettingsLegacyVisuals", "GameSettingsLightingShadows",
        "GameSettingsNpcWeaponTrails", "GameSettingsOff", "GameSettingsOtherPlayerWeaponTrails",
        "GameSettingsProceduralClouds", "GameSettingsRenderResolution", "GameSettingsSelfWeaponTrails",
        "GameSettingsShadowQuality", "GameSettingsSkyObjectDetail", "GameSettingsSkyObjectDetailLevel0",
        "GameSettingsSkyObjectDetailLevel1", "GameSettingsSkyObjectDetailLevel2",
        "GameSettingsSkyObjectDetailLevel3", "GameSettingsSkyObjects", "GameSettingsSkyQuality",
        "GameSettingsSkyQualityLegacyLimit", "GameSettingsSkyQualityLevel0", "GameSettingsSkyQualityLevel1",
        "GameSettingsSkyQualityLevel2", "GameSettingsSkyQualityLevel3", "GameSettingsSkyQualityLevel4",
        "GameSettingsTerrainDetailsLegacyLimit", "GameSettingsTerrainDetailsLevel0",
        "GameSettingsTerrainDetailsLevel1", "GameSettingsTerrainDetailsLevel2",
        "GameSettingsTerrainDetailsLevel3", "GameSettingsTerrainDetailsLevel4",
        "GameSettingsWaterDetailsSwell", "GameSettingsWeatherSky", "GameSettingsWorldLightingHeader",
        "GameSettingsWorldVegetation", "GameStartBlockedByWindowsMessage",
        "GameStartClosedBeforeWindowMessage", "GameStartClosedByOtherProgramMessage",
        "GameStartClosedByOtherProgramWithProductFormat", "GameStartCompatibilityModeHint",
        "GameStartCrashedMessage", "GameStartFailedTitle", "GameStartLibrariesButton",
        "GameStartLowMemoryHintFormat", "GameStartMissingComponentMessage", "GameStartMissingGameFileFormat",
        "GameStartMissingVisualCpp2005Message", "GameStartMissingWindowsComponentFormat",
        "GameStartNeedsNewerWindowsFormat", "GameStartOtherMessage", "GameStartSystemRequirementsButton",
        "GameStartWineHint", "InstallationExitInstallerMissing", "InstallationExitInsufficientPermissions",
        "InstallationExitTargetFilesBlocked", "InstallationExitUacCancelled",
        "InstallationExitUnexpectedFormat", "InstalledLauncherStartFailed", "InvalidFolderSelectionMessage",
        "InvalidFolderSelectionTitle", "LanguageSettingsSaveFailedUserMessage",
        "LauncherSettingsAfterInstallMessage", "LauncherStartingShort",
        "LauncherUpdateAccessDeniedUserMessage", "LauncherUpdateBusyMessage", "LauncherUpdateBusyTitle",
        "LauncherUpdateConnectionFailedUserMessage", "LauncherUpdateDiskSpaceUserMessage",
        "LauncherUpdateIndicatorToolTipFormat", "LauncherUpdateMetadataIncompleteUserMessage",
        "LauncherUpdateSignatureRejectedUserMessage", "LauncherUpdateTimeoutUserMessage",
        "LauncherUpdateUnknownUserMessage", "LauncherUpdateVerificationFailedUserMessage",
        "Maintenances_ErrorWhileLoading", "Maintenances_FailedToFetch", "Maintenances_NoPostsAvailable",
        "Maintenances_TemporarilyUnavailableDueToMaintenance", "MaxGameClientsGlobalMessageFormat",
        "MaxGameClientsPerLocationMessageFormat", "MelroTraSettingsSaveFailedUserMessage",
        "NamedPipeCommunicationErrorTitle", "NamedPipeInstanceCommunicationErrorTitle",
        "NamedPipeInsufficientPermissionsMessage", "NamedPipeUnexpectedCommunicationErrorMessage",
        "NetworkInfoUploadDisabledNoPublicIpv4", "News_NoPostsAvailable", "NotEnoughDiskSpaceOnDriveFormat",
        "NotEnoughDiskSpaceToContinueFormat", "NoTitle", "OpenPreservedFilesButton", "PatchChainCycleFormat",
        "PatchChainDoesNotAdvanceFormat", "PatchChainGapFormat", "PatchChainInvalid",
        "PatchChainReusesFileFormat", "PatchChainSkipsTargetFormat", "PatchContainsInvalidVersionFormat",
        "PatchDeclaredTargetMismatchFormat", "PatchFilenameContainsPath", "PatchFilenameEmpty",
        "PatchFilenameInvalidCharacter", "PatchFilenameParentDirectory", "PatchFilenameUnexpectedPattern",
        "PatchFilenameWhitespace", "PatchInstallingStatus", "PatchLocalOrTargetVersionInvalid",
        "PatchLocalVersionUnknownFormat", "PatchManifestDuplicateVersionFormat",
        "PatchManifestIncompleteUserMessage", "PatchManifestInvalidTargetVersion", "PatchMissingMd5Format",
        "PatchNotes_ErrorWhileLoading", "PatchNotes_FailedToFetch", "PatchNotes_NoPatchNotesAvailable",
        "PatchNotes_NoPostsAvailable", "PatchNotes_TemporarilyUnavailableDueToMaintenance",
        "PatchRecoveryFailedButton", "PatchRecoveryFailedTitle", "PatchRecoveryTryAgain",
        "PatchSafetyDidNotFinishFormat", "PatchSafetyInvalidPendingFilenameFormat",
        "PatchSafetyNoSuccessfulExitFormat", "PatchSafetyPendingMarkerInvalid",
        "PatchSafetyPendingMarkerReadFailedFormat", "PatchSafetyPreviousPatchUnsafe",
        "PatchSafetyStoppedBeforeAnotherChain", "PatchSafetyVersionMismatchFormat",
        "PatchSourceVersionMismatchFormat", "PatchVersionMissingOrUnreadable", "PatchWaitingForPromptStatus",
        "PlayMaintenanceOverrideTooltip", "PreparingInstallation", "PreservedFilesOpenFailedUserMessage",
        "PreUpdateBackupFailedMessage", "Promos_ErrorWhileLoading", "Promos_FailedToFetch",
        "Promos_NoPostsAvailable", "Promos_TemporarilyUnavailableDueToMaintenance", "RegionalGuideClose",
        "RegionalGuideWindowTitle", "RegionalInfoBarClose", "RegionalInfoBarMessage",
        "RegionalInfoBarReadMore", "RepairGameFolderAccessButton", "RepairGameFolderAccessCanceled",
        "RepairGameFolderAccessFailed", "RestoreDamagedBackupConfirmationText", "RunAsAdministratorButton",
        "RunAsAdministratorRelaunchCancelledMessage", "RunAsAdministratorRelaunchFailedMessage",
        "RunAsAdministratorRelaunchFailedTitle", "ServerStatusUnavailableShort", "SettingsCreateShortcutLabel",
        "SettingsDamagedBackupKeptFormat", "SettingsDesktopShortcutButton",
        "SettingsDesktopShortcutCreatedMessage", "SettingsDesktopShortcutFailedMessage",
        "SettingsDesktopShortcutTooltip", "SettingsResetFailedUserMessage",
        "SettingsResetGameCloseFailedUserMessage", "SettingsResetPartialUserMessageFormat",
        "SettingsStartMenuShortcutButton", "SettingsStartMenuShortcutCreatedMessage",
        "SettingsStartMenuShortcutFailedMessage", "SettingsStartMenuShortcutTooltip",
        "SetupFailureNoticeMessage", "SetupFailureNoticeTitle", "SetupUpdateCopyMessageFormat",
        "SetupUpdateDownloadingEllipsis", "SetupUpdateDownloadPageLink", "SetupUpdateOutdatedMessageFormat",
        "SetupUpdateReadyMessageFormat", "SetupUpdateRequiredMessageFormat", "SetupUpdateRestartButton",
        "SetupUpdateStartingEllipsis", "SetupUpdateWindowTitle", "SupportCodeCopied", "SupportCodeCopy",
        "SupportCodeLabel", "SupportReportQueued", "SupportReportSending", "SupportReportSent",
        "TextureUpdateReplaceFailedUserMessage", "TextureUpdateVerificationFailedUserMessage", "Tray_Exit",
        "Tray_ShowHide", "Tray_ToolTip", "UninstallButton", "UninstallCancelButton",
        "UninstallCloseAndContinueButton", "UninstallCloseButton", "UninstallCloseRunningFailed",
        "UninstallCloseRunningMessage", "UninstallClosingPrograms", "UninstallCompleted",
        "UninstallConfirmMessage", "UninstallDeleteUserDataFolderFormat", "UninstallDeleteUserDataOption",
        "UninstallFailed", "UninstallFolderAccessCanceled", "UninstallFolderAccessMessage",
        "UninstallFolderMissing", "UninstallInProgress", "UninstallKeepsUserDataNote", "UninstallKeptFiles",
        "UninstallRemoveEntryButton", "UninstallScreenshotsMoved", "UninstallUnsafeFolder",
        "UninstallWindowTitle", "UpdateCheckFailedUserMessage", "UpdateInstallAccessDeniedUserMessage",
        "UpdateInstallApplicationControlBlockedUserMessage", "UpdateInstallGenericUserMessage",
        "UpdateInstallMissingUserMessage", "UpdateInstallProcessStuckUserMessage",
        "UpdateInstallSecuritySoftwareBlockedUserMessage", "UpdateInstallTimeoutUserMessage",
        "UpdaterChecksumMissingMessage", "UpdaterDownloadFailedAfterAttemptsFormat",
        "UpdateServiceUnreachable", "UpdateServiceUnreachableDetails"
    };

    // Format keys and the number of arguments their callers pass to string.Format.
    private static readonly Dictionary<string, int> FormatArgumentCounts = new()
    {
        ["CountdownText"] = 1, ["PromoValueText"] = 1, ["DownloadingPercentage"] = 1, ["ProgressPercent"] = 1,
        ["GameVersion"] = 1, ["BackupFromFormat"] = 1, ["BackupFromFileDate"] = 1,
        ["BackupDamagedFromFormat"] = 1, ["FailedToCheckForUpdates"] = 1,
        ["UsingPreReleaseVersionWithDate"] = 1, ["GameInstallSidebarInstallingPercent"] = 1,
        ["GameInstallSidebarVerifyingPercent"] = 1, ["Addons_RemovalFailedMessageFormat"] = 1,
        ["AddonsOperation_GameClientRunningMultipleFormat"] = 1, ["BackupFilesBlockedUserMessageFormat"] = 1,
        ["LauncherUpdateIndicatorToolTipFormat"] = 1, ["MaxGameClientsGlobalMessageFormat"] = 1,
        ["MaxGameClientsPerLocationMessageFormat"] = 1, ["NetworkInfoSaveOrUploadFailedFormat"] = 1,
        ["RemovedUnnecessarySaveVariablesFormat"] = 1, ["SettingsDamagedBackupKeptFormat"] = 1,
        ["SettingsResetPartialUserMessageFormat"] = 1, ["SetupUpdateReadyMessageFormat"] = 1,
        ["UpdaterDownloadFailedAfterAttemptsFormat"] = 1, ["UninstallDeleteUserDataFolderFormat"] = 1,
        ["DownloadingRetrying"] = 2, ["UpdatingPatchFinal"] = 2, ["UninstallScreenshotsMoved"] = 2,
        ["FilesScannedFormat"] = 2, ["TextureUpdate_ConnectionLostRetryingAttemptFormat"] = 2,
        ["TextureUpdate_DownloadFailedAfterAttemptsFormat"] = 2,
        ["Addons_CouldNotRemoveAddonFoldersInUseMessageFormat"] = 2, ["BackupBeforeFirstStartFormat"] = 2,
        ["ConnectionBlockedByLocalSoftwareFormat"] = 2, ["ConnectionBlockedByHttpsScanningFormat"] = 2,
        ["FailedToCheckDirectoryPermissionsFormat"] = 2, ["NetworkInfoUploadFailedFormat"] = 2,
        ["SetupUpdateCopyMessageFormat"] = 2, ["SetupUpdateOutdatedMessageFormat"] = 2,
        ["SetupUpdateRequiredMessageFormat"] = 2,
        ["UpdatingPatch"] = 3, ["BackupBeforeUpdateFormat"] = 3, ["NotEnoughDiskSpaceOnDriveFormat"] = 3,
        ["NotEnoughDiskSpaceToContinueFormat"] = 3, ["PatchSafetyVersionMismatchFormat"] = 3
    };

    /// <summary>
    /// Runs three checks in order: the embedded resource exists, no key is empty, and each format
    /// string takes its arguments. The first failing check stops the test, so a missing resource is
    /// reported as such rather than as a list of every key.
    /// </summary>
    [Fact]
    public void EveryKeyTheCodeReads_HasEnglishText()
    {
        // ResourceManager finds its strings through this manifest name. Without it, the GetString
        // calls below would throw MissingManifestResourceException, so the test fails here first
        // with a plainer message.
        Assert.Contains("SoltaLor.Assets.Resources.Resources.resources", typeof(Resources).Assembly.GetManifestResourceNames());

        // Reads every static string property of the resource class, public or not, through its
        // getter. Properties of other types, such as the ResourceManager property itself, are
        // removed by the type filter.
        var designerKeys = typeof(Resources)
            .GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(p => p.PropertyType == typeof(string))
            .Select(p => (Name: p.Name, Value: (string?)p.GetValue(null)));
        // Literal keys are looked up with the invariant culture, which falls to the neutral
        // resources. A key missing from the resources yields null here rather than throwing.
        var literalKeys = LiteralKeys
            .Select(k => (Name: k, Value: Resources.ResourceManager.GetString(k, CultureInfo.InvariantCulture)));

        // Null from a missing key, an empty value and whitespace-only text all count as missing.
        // Both sources are joined and filtered before the assertion, so one run lists every bad
        // key at once instead of stopping at the first.
        var missing = designerKeys.Concat(literalKeys)
            .Where(k => string.IsNullOrWhiteSpace(k.Value))
            .Select(k => k.Name)
            .ToList();
        // The message joins the names, for example "Keys without text: NoTitle, Tray_Exit" when
        // those two are empty.
        Assert.True(missing.Count == 0, "Keys without text: " + string.Join(", ", missing));

        // Each entry is formatted with the strings arg0 up to arg(count-1). Worked case:
        // UpdatingPatch has count 3, so the arguments are arg0, arg1 and arg2, and its text must
        // contain {2}.
        foreach (var (key, count) in FormatArgumentCounts)
        {
            // Because of the null-forgiving read, a missing key reaches string.Format as null,
            // which throws ArgumentNullException and fails the test at that point.
            var format = Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture)!;
            // A text with a placeholder index at or above the count, such as {3} for
            // UpdatingPatch, makes string.Format throw FormatException. So too many placeholders
            // fail here.
            var formatted = string.Format(format, Enumerable.Range(0, count).Select(i => (object)("arg" + i)).ToArray());
            // Too few placeholders fail here: if the highest index, count minus one, is unused,
            // its argument text is missing from the result. For count 1 the text must contain {0},
            // so a plain message with no placeholder fails.
            Assert.True(formatted.Contains("arg" + (count - 1)), key + " does not use all " + count + " arguments: " + format);
        }
    }
}
