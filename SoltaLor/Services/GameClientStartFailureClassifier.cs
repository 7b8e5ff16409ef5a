/*
 * Turns the outcome of a watched client start into a stage, a support reason and a printable exit
 * status, or null when the start counts as fine. Classify checks evidence in a fixed order: crash
 * dump or crash message, then settings and data-load messages, then exit code zero, then specific
 * status codes. Every other code from 0xC0000000 up counts as a crash. FormatExitStatus and
 * StatusName share one code-to-name table.
 */
using System.Globalization;

namespace SoltaLor.Services;

internal sealed record GameClientStartFailure(
    string Stage,
    GameStartSupportReason Reason,
    string ExitStatus,
    bool CrashDumpWritten,
    bool ClientExplained);

internal static class GameClientStartFailureClassifier
{
    internal const string OperationKind = "game_client_start";
    internal const string Section = "Start";

    internal static GameClientStartFailure? Classify(GameClientStartResult result, bool crashDumpWritten)
    {
        ArgumentNullException.ThrowIfNull(result);
        // No verdict when the process was still running after the watch or has no exit code.
        if (!result.ExitedDuringWatch || result.ExitCode is not { } exitCode)
            return null;

        // Read as unsigned 32-bit so that negative ints compare against hex values; for example
        // -1073741819 becomes 0xC0000005.
        var status = unchecked((uint)exitCode);
        var formatted = FormatExitStatus(exitCode);
        // Message checks come before the exit code, so any code with a crash message counts as a
        // crash; only these branches set ClientExplained.
        if (crashDumpWritten || result.Messages.Any(GameClientStartWatcher.IsCrashMessage))
            return new GameClientStartFailure("crashed", GameStartSupportReason.Crashed, formatted, crashDumpWritten, true);
        if (result.Messages.Any(GameClientStartWatcher.IsSettingsMessage))
            return new GameClientStartFailure("settings_error", GameStartSupportReason.Other, formatted, false, true);
        if (result.Messages.Any(GameClientStartWatcher.IsDataLoadMessage))
            return new GameClientStartFailure("data_load_failed", GameStartSupportReason.Other, formatted, false, true);

        // A clean exit is a failure only if no game window was seen.
        if (status == 0)
        {
            return result.GameWindowSeen
                ? null
                : new GameClientStartFailure("closed_before_window", GameStartSupportReason.ClosedBeforeWindow, formatted, false, false);
        }

        // The first matching arm wins, so listed codes such as 0xC0000135 get their own stage
        // before the catch-all crash arm. 0xC0000005 matches no listed code and lands in crashed,
        // while 2 falls through to exited_with_error.
        var (stage, reason) = status switch
        {
            0xC0000135u or 0xC0000139u or 0xC000007Bu or 0xC000012Fu or 0xC0000142u or 0xC0150002u or 0xC06D007Eu or 0xC06D007Fu => ("missing_component", GameStartSupportReason.MissingComponent),
            0xC0000428u => ("blocked_by_windows", GameStartSupportReason.BlockedByWindows),
            0xC0000022u => ("access_denied", GameStartSupportReason.ClosedByOtherProgram),
            1u or 0xC000013Au or 0x40010004u or 0xC0000906u or 0xC0000907u or 0xFFFFFFFFu => ("terminated", GameStartSupportReason.ClosedByOtherProgram),
            3u or 0x40000015u or 0x80000003u or >= 0xC0000000u => ("crashed", GameStartSupportReason.Crashed),
            _ => ("exited_with_error", GameStartSupportReason.Other)
        };
        return new GameClientStartFailure(stage, reason, formatted, false, false);
    }

    /// <summary>
    /// Pairs each stage with the reason Classify gives it; unknown strings yield Other.
    /// </summary>
    internal static GameStartSupportReason ReasonForStage(string stage) =>
        stage switch
        {
            "missing_component" => GameStartSupportReason.MissingComponent,
            "crashed" => GameStartSupportReason.Crashed,
            "terminated" or "access_denied" => GameStartSupportReason.ClosedByOtherProgram,
            "blocked_by_windows" => GameStartSupportReason.BlockedByWindows,
            "closed_before_window" => GameStartSupportReason.ClosedBeforeWindow,
            _ => GameStartSupportReason.Other
        };

    /// <summary>
    /// Formats eight uppercase hex digits plus the table name; -1073741819 gives "0xC0000005
    /// STATUS_ACCESS_VIOLATION". Code 1 is printed bare despite its table entry, and unknown codes
    /// get only the hex.
    /// </summary>
    internal static string FormatExitStatus(int exitCode)
    {
        var code = unchecked((uint)exitCode);
        var hex = "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
        return StatusNames.TryGetValue(code, out var name) && code != 1
            ? $"{hex} {name}"
            : hex;
    }

    /// <summary>
    /// Unlike FormatExitStatus, this returns the name for code 1 too; codes missing from the table
    /// give null.
    /// </summary>
    internal static string? StatusName(int exitCode) =>
        StatusNames.TryGetValue(unchecked((uint)exitCode), out var name) ? name : null;

    /// <summary>
    /// Used only for display names; Classify matches codes in its own switch and does not read this
    /// table.
    /// </summary>
    private static readonly Dictionary<uint, string> StatusNames = new()
    {
        [1u] = "EXIT_1",
        [3u] = "CRT_ABORT",
        [0x40000015u] = "STATUS_FATAL_APP_EXIT",
        [0x40010004u] = "DBG_TERMINATE_PROCESS",
        [0x80000003u] = "STATUS_BREAKPOINT",
        [0xC0000005u] = "STATUS_ACCESS_VIOLATION",
        [0xC0000006u] = "STATUS_IN_PAGE_ERROR",
        [0xC000001Du] = "STATUS_ILLEGAL_INSTRUCTION",
        [0xC0000017u] = "STATUS_NO_MEMORY",
        [0xC000007Bu] = "STATUS_INVALID_IMAGE_FORMAT",
        [0xC00000FDu] = "STATUS_STACK_OVERFLOW",
        [0xC0000135u] = "STATUS_DLL_NOT_FOUND",
        [0xC0000139u] = "STATUS_ENTRYPOINT_NOT_FOUND",
        [0xC000013Au] = "STATUS_CONTROL_C_EXIT",
        [0xC0000142u] = "STATUS_DLL_INIT_FAILED",
        [0xC0000374u] = "STATUS_HEAP_CORRUPTION",
        [0xC0000409u] = "STATUS_STACK_BUFFER_OVERRUN",
        [0xC0000417u] = "STATUS_INVALID_CRUNTIME_PARAMETER",
        [0xC000041Du] = "STATUS_FATAL_USER_CALLBACK_EXCEPTION",
        [0xC0000906u] = "STATUS_VIRUS_INFECTED",
        [0xC0000907u] = "STATUS_VIRUS_DELETED",
        [0xC000000Du] = "STATUS_INVALID_PARAMETER",
        [0xC0000022u] = "STATUS_ACCESS_DENIED",
        [0xC000012Du] = "STATUS_COMMITMENT_LIMIT",
        [0xC000012Fu] = "STATUS_INVALID_IMAGE_NOT_MZ",
        [0xC000026Bu] = "STATUS_DLL_INIT_FAILED_LOGOFF",
        [0xC0000428u] = "STATUS_INVALID_IMAGE_HASH",
        [0xC0150002u] = "STATUS_SXS_CANT_GEN_ACTCTX",
        [0xC06D007Eu] = "DELAYLOAD_MODULE_NOT_FOUND",
        [0xC06D007Fu] = "DELAYLOAD_PROC_NOT_FOUND",
        [0xE06D7363u] = "CPP_EXCEPTION",
        [0xE0C0A0D1u] = "CLIENT_HEAP_CHECK"
    };
}
