using System;
using System.IO;
using System.Linq;

namespace SoltaLor.Services;

internal static class InstallAutoResumePolicy
{
    /// <summary>
    /// How long after it was claimed an automatic attempt is carried over into a new
    /// recovery marker.
    /// </summary>
    internal static readonly TimeSpan ClaimedAttemptWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How many automatic attempts in a row may end without any progress before the
    /// launcher gives up and waits for the player again.
    /// </summary>
    internal const int MaxAttemptsWithoutProgress = 3;

    /// <summary>
    /// Claims one automatic resume of an interrupted install. Returns false, with the
    /// reason, whenever an automatic resume would be the wrong thing. That is the case
    /// when the player stopped, the marker is unreadable, the installation is gone, or
    /// <see cref="MaxAttemptsWithoutProgress"/> attempts in a row made no progress.
    /// Claiming writes the attempt into the recovery marker, so a resume that dies
    /// before writing its own marker still counts.
    /// </summary>
    internal static bool TryClaimAutomaticResume(
        string? installPath,
        Func<string, bool>? isLauncherRunningFromPath,
        out string reason)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            reason = "no installation folder";
            return false;
        }

        if (!InstallRuntimeGuard.HasInstallInProgressMarker(installPath))
        {
            reason = "the installation was not interrupted";
            return false;
        }

        // A player who chose Stop left the cancel marker behind. Silently restarting
        // would download again what the player just stopped.
        if (InstallRuntimeGuard.HasInstallCanceledMarker(installPath))
        {
            reason = "the player stopped the installation";
            return false;
        }

        if (!InstallRuntimeGuard.TryReadInstallRecovery(installPath, out var recovery))
        {
            reason = "the installation choices could not be read";
            return false;
        }

        if (recovery.Phase == InstallRecoveryPhase.Canceled)
        {
            reason = "the player stopped the installation";
            return false;
        }

        // Another launcher running from the installation folder may still be working
        // on the install; resuming alongside it would race with it.
        try
        {
            var launcherPath = Path.Combine(installPath, "Launcher.exe");
            // With no callback, the running-launcher check is skipped.
            if (isLauncherRunningFromPath is not null && isLauncherRunningFromPath(launcherPath))
            {
                reason = "a launcher is already running from the installation folder";
                return false;
            }
        }
        catch (Exception exception)
        {
            reason = "running launchers could not be checked: " + exception.Message;
            return false;
        }

        var progress = MeasureDownloadedBytes(installPath);
        // The counter restarts when more bytes were downloaded or a later phase was reached than
        // at the last claim. Example: 3 attempts stuck at 500 MB, now 600 MB on disk:
        // previousAttempts becomes 0 and this claim is attempt 1.
        int previousAttempts =
            progress > recovery.AutoResumeProgressBytes ||
            GetPhaseRank(recovery.Phase) > GetPhaseRank(recovery.AutoResumeProgressPhase)
                ? 0
                : recovery.AutoResumeAttempts;
        if (previousAttempts >= MaxAttemptsWithoutProgress)
        {
            reason = $"{previousAttempts} automatic attempts in a row did not get any further";
            return false;
        }

        // The claim is written before the resume runs, so a crash during the resume still uses up
        // an attempt.
        recovery.AutoResumeAttempts = previousAttempts + 1;
        recovery.AutoResumeClaimedUtc = DateTime.UtcNow;
        // Max keeps the high-water mark, so a cleared cache counts as no progress and must exceed
        // the earlier total before the counter resets.
        recovery.AutoResumeProgressBytes = Math.Max(recovery.AutoResumeProgressBytes, progress);
        if (GetPhaseRank(recovery.Phase) > GetPhaseRank(recovery.AutoResumeProgressPhase))
        {
            recovery.AutoResumeProgressPhase = recovery.Phase;
        }

        try
        {
            // Returning true only after a successful write means every granted resume has been
            // counted.
            InstallRuntimeGuard.WriteInstallRecovery(recovery);
        }
        catch (Exception exception)
        {
            // Without the record the attempt would not be counted.
            reason = "the attempt could not be recorded: " + exception.Message;
            return false;
        }

        reason = $"automatic attempt {recovery.AutoResumeAttempts} of {MaxAttemptsWithoutProgress}; downloaded bytes {progress}";
        return true;
    }

    /// <summary>
    /// Keeps the counter across relaunches. The resume writes its own recovery marker
    /// as it starts; without this the next launcher start would find a marker without
    /// attempts and give every repeated failure another three tries.
    /// </summary>
    internal static void CarryOverAttempts(string? installPath, InstallRecoveryState? newRecovery)
    {
        if (newRecovery == null || !InstallRuntimeGuard.TryReadInstallRecovery(installPath, out var previous))
        {
            return;
        }

        // An old claim belongs to an earlier, unrelated resume, so the new marker starts counting
        // from zero.
        if (previous.AutoResumeClaimedUtc is not { } claimedUtc ||
            claimedUtc > DateTime.UtcNow || DateTime.UtcNow - claimedUtc > ClaimedAttemptWindow)
        {
            // Only a claim made recently is carried over. A claim time in the future
            // (a clock that was set back) does not count as recent.
            return;
        }

        // Only the attempt counter and its progress baseline are copied. The claim time stays
        // whatever the new marker holds.
        newRecovery.AutoResumeAttempts = previous.AutoResumeAttempts;
        newRecovery.AutoResumeProgressBytes = previous.AutoResumeProgressBytes;
        newRecovery.AutoResumeProgressPhase = previous.AutoResumeProgressPhase;
    }

    /// <summary>
    /// Counts the bytes kept for continuing the install: the downloads under
    /// <c>.installer-cache</c> and the contents of <c>fdb</c>. Comparing downloaded
    /// bytes between attempts separates a resume that is going nowhere from one that
    /// is merely slow.
    /// </summary>
    internal static long MeasureDownloadedBytes(string installPath) =>
        MeasureFolder(Path.Combine(installPath, ".installer-cache", "download-cache")) +
        MeasureFolder(Path.Combine(installPath, "fdb"));

    private static long MeasureFolder(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                : 0L;
        }
        catch (Exception)
        {
            // An unreadable folder counts as 0 bytes, which reads as no progress and so moves the
            // install toward the attempt limit.
            return 0L;
        }
    }

    /// <summary>
    /// The phases happen in order. An attempt that reaches a later phase has advanced,
    /// even if no more bytes were downloaded.
    /// </summary>
    private static int GetPhaseRank(InstallRecoveryPhase phase) => phase switch
    {
        InstallRecoveryPhase.Downloading => 1,
        InstallRecoveryPhase.Extracting => 2,
        InstallRecoveryPhase.Finalizing => 3,
        _ => 0
    };
}
