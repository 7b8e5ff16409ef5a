/*
 * Turns a failed update operation into a short support code of the form "#Section reason-ID" that
 * a user can quote. Patch operations take the reason from an explicit SupportReason on the
 * diagnostics or, failing that, from the fixed stage-name table. Game-client start failures use a
 * separate classifier and the "Start" section. Other callers can format a known reason directly,
 * strip a code into a URL token, or derive a reason from patch-log text.
 */
using System;
using System.Collections.Generic;

namespace SoltaLor.Services;

internal static class PatchSupportCode
{
    private const string Section = "Patch";

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "Timeout" would not match "timeout" and
    /// falls back to Other. Several stages share one reason, so a code names the kind of problem
    /// rather than the exact stage.
    /// </summary>
    private static readonly Dictionary<string, PatchSupportReason> StageReasons = new(StringComparer.Ordinal)
    {
        ["unexpected_local_version"] = PatchSupportReason.VersionFile,
        ["update_inf_damaged"] = PatchSupportReason.VersionFile,
        ["patch_chain_local_version_unknown"] = PatchSupportReason.UnknownGameVersion,
        ["packages_missing"] = PatchSupportReason.GameFilesRemoved,
        ["packages_removed"] = PatchSupportReason.GameFilesRemoved,
        ["game_close"] = PatchSupportReason.FileInUse,
        ["package_locked"] = PatchSupportReason.FileInUse,
        ["process_state_unavailable"] = PatchSupportReason.FileInUse,
        ["process_monitor_failed"] = PatchSupportReason.FileInUse,
        ["installer_locked"] = PatchSupportReason.SecuritySoftware,
        ["security_software_blocked"] = PatchSupportReason.SecuritySoftware,
        ["patcher_terminated"] = PatchSupportReason.SecuritySoftware,
        ["application_control"] = PatchSupportReason.WindowsBlocked,
        ["patch_download"] = PatchSupportReason.Download,
        ["http_request"] = PatchSupportReason.Download,
        ["http_status"] = PatchSupportReason.Download,
        ["dns"] = PatchSupportReason.Download,
        ["timeout"] = PatchSupportReason.Download,
        ["download_stall"] = PatchSupportReason.Download,
        ["invalid_response"] = PatchSupportReason.Download,
        ["checksum"] = PatchSupportReason.Download,
        ["mirror_fallback"] = PatchSupportReason.Download,
        ["metadata_resume"] = PatchSupportReason.Download,
        ["download_size"] = PatchSupportReason.Download,
        ["disk_space"] = PatchSupportReason.DiskSpace,
        ["user_retry_limit"] = PatchSupportReason.RetryLimit,
        ["automatic_retry_limit"] = PatchSupportReason.RetryLimit,
        ["manifest_mismatch"] = PatchSupportReason.UpdateListChanged,
        ["manifest_checksum"] = PatchSupportReason.UpdateListChanged,
        ["patch_chain_validation"] = PatchSupportReason.UpdateListChanged,
        ["patch_chain_too_long"] = PatchSupportReason.TooFarBehind,
        ["unsafe_local_state"] = PatchSupportReason.InterruptedUpdate,
        ["invalid_marker"] = PatchSupportReason.InterruptedUpdate,
        ["patch_install"] = PatchSupportReason.InstallFailed,
        ["patch_installation"] = PatchSupportReason.InstallFailed,
        ["installation_retry_failed"] = PatchSupportReason.InstallFailed,
        ["retry_failed"] = PatchSupportReason.InstallFailed,
        ["finalization_failed"] = PatchSupportReason.InstallFailed
    };

    /// <summary>
    /// Returns null when there is nothing to code: either there are no diagnostics, or the
    /// operation kind is neither "game_client_start" nor prefixed with "patch_".
    /// </summary>
    internal static string? For(UpdateOperationDiagnostics? diagnostics)
    {
        if (diagnostics == null)
            return null;

        // Checked before the prefix test, so start failures get their own section and take their
        // reason number from the classifier instead of the patch table.
        if (string.Equals(diagnostics.OperationKind, "game_client_start", StringComparison.Ordinal))
            return Format("Start", (int)GameClientStartFailureClassifier.ReasonForStage(diagnostics.FailureStage), diagnostics.ShortOperationId);

        if (!diagnostics.OperationKind.StartsWith("patch_", StringComparison.Ordinal))
            return null;

        var reason = ResolveReason(diagnostics);
        return Format(reason, diagnostics.ShortOperationId);
    }

    internal static string Format(PatchSupportReason reason, string shortOperationId)
    {
        return Format(Section, (int)reason, shortOperationId);
    }

    private static string Format(string section, int reason, string shortOperationId)
    {
        // Example: reason value 7 with id "ab12" gives "#Patch 7-AB12". The reason is printed as
        // its integer value and the id is upper-cased.
        return $"#{section} {reason}-{shortOperationId.ToUpperInvariant()}";
    }

    internal static string ToUrlToken(string supportCode)
    {
        // Removes the hash and the space, so "#Patch 7-AB12" becomes "Patch7-AB12".
        return supportCode.Replace("#", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
    }

    internal static PatchSupportReason ResolveReason(UpdateOperationDiagnostics diagnostics)
    {
        // An explicit reason on the diagnostics wins; the stage table is used only when
        // SupportReason is null.
        return diagnostics.SupportReason ?? ReasonForStage(diagnostics.FailureStage);
    }

    internal static PatchSupportReason? ReasonForPatchLogHelp(string? patchLogPhase)
    {
        // The checks run in a fixed order and the first match wins. Log text that names both a
        // package error file and a short drive is therefore reported as FileInUse.
        if (PatchUpdateSafeguard.GetPackageErrorFile(patchLogPhase) != null)
            return PatchSupportReason.FileInUse;

        var drive = PatchUpdateSafeguard.GetDiskSpaceShortageDrive(patchLogPhase);
        // A drive reported as "unknown" is not enough to blame disk space, so that case falls
        // through to the write-interruption check.
        if (!string.IsNullOrEmpty(drive) && !string.Equals(drive, "unknown", StringComparison.Ordinal))
            return PatchSupportReason.DiskSpace;

        if (PatchUpdateSafeguard.IsPackageWriteInterrupted(patchLogPhase))
            return PatchSupportReason.SecuritySoftware;

        // Null when none of the three log checks matches.
        return null;
    }

    internal static PatchSupportReason ReasonForStage(string? failureStage)
    {
        // A null or unlisted stage maps to Other rather than failing.
        if (failureStage is not null && StageReasons.TryGetValue(failureStage, out var reason))
            return reason;
        return PatchSupportReason.Other;
    }
}
