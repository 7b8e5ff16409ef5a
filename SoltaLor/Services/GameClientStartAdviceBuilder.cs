/*
 * Turns a classified game-start failure, plus system and dependency information, into advice for
 * the user: a message, a follow-up link and that link's button label. Build first derives flags
 * for MissingComponent failures. It then picks a base message by failure reason, appends hints for
 * compatibility mode, Wine and low memory, and finally chooses the link from the same flags. Every
 * user-facing string goes through the text callback as a key plus English default, and Format
 * fills its single placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoltaLor.Services;

internal static class GameClientStartAdviceBuilder
{
    internal const string SystemRequirementsUrl = "https://game-site.example/download#system-requirements";
    internal const string LibrariesUrl = "https://game-site.example/download#manual-libraries";
    internal const string DownloadUrl = "https://game-site.example/download";

    /// <summary>
    /// Threshold in megabytes for the low-memory hint: 1200 MB free adds the hint, while exactly
    /// 1536 MB does not, because the test is strictly less than.
    /// </summary>
    internal const long LowAvailableMemoryMb = 1536;

    /// <summary>
    /// Requires failure, systemInfo and text to be non-null. Dependencies may be null: a
    /// MissingComponent failure with null dependencies leaves both download flags false, gets the
    /// generic component message and the libraries link.
    /// </summary>
    internal static GameClientStartAdvice Build(
        GameClientStartFailure failure,
        GameClientSystemInfo systemInfo,
        GameClientDependencyReport? dependencies,
        Func<string, string, string> text)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(systemInfo);
        ArgumentNullException.ThrowIfNull(text);

        // Only a missing or damaged game file needs a fresh download. Version or architecture
        // mismatches must not turn into a blanket re-download recommendation.
        bool needsFreshDownload = failure.Reason == GameStartSupportReason.MissingComponent
            && dependencies is not null
            && (dependencies.MissingFiles.Count > 0 || dependencies.DamagedFiles.Count > 0);

        // Older Windows versions are a Microsoft system limitation; downloading the runtime libraries
        // page cannot replace the operating system.
        bool needsNewerWindows = failure.Reason == GameStartSupportReason.MissingComponent
            && dependencies is not null
            && dependencies.NeedsNewerWindows;

        // True for every MissingComponent failure that is neither a fresh download nor a
        // newer-Windows case. That includes failures with missing Windows components or Visual C++
        // 2005, so all of those get the libraries link.
        bool needsMissingLibraries = failure.Reason == GameStartSupportReason.MissingComponent
            && !needsFreshDownload
            && !needsNewerWindows;

        // Arms are tried top to bottom, so when files are missing and Windows is too old, the
        // missing-file message wins. The null-forgiving operators rely on both guard flags having
        // already checked dependencies for null.
        string message = failure.Reason switch
        {
            GameStartSupportReason.MissingComponent when needsFreshDownload
                => Format(
                    text("GameStartMissingGameFileFormat", "Windows could not load the game file {0}. It is missing or damaged, most often because security software removed it. Restore it from the quarantine of your security software, add the game folder to its exceptions and try again. If the file stays missing, reinstall the game."),
                    string.Join(", ", dependencies!.MissingFiles.Concat(dependencies.DamagedFiles))),
            GameStartSupportReason.MissingComponent when needsNewerWindows
                => Format(
                    text("GameStartNeedsNewerWindowsFormat", "The game needs a newer version of Windows, because {0} is not available on this computer. Check the system requirements."),
                    string.Join(", ", dependencies!.MissingWindowsComponents)),
            GameStartSupportReason.MissingComponent
                => dependencies is { MissingWindowsComponents.Count: > 0 }
                    ? Format(
                        text("GameStartMissingWindowsComponentFormat", "Windows is missing a system component the game needs: {0}. Install all available Windows updates, restart the computer and try again."),
                        string.Join(", ", dependencies.MissingWindowsComponents))
                    : dependencies is { VisualCpp2005Missing: true }
                        ? text("GameStartMissingVisualCpp2005Message", "The game needs the Microsoft Visual C++ 2005 libraries (64-bit), which are not installed on this computer. Install the Microsoft C++ libraries from the download page, restart the computer and try again.")
                        : text("GameStartMissingComponentMessage", "Windows could not load a component the game needs. Install the Microsoft Visual C++ libraries from the download page, restart the computer and try again."),
            GameStartSupportReason.BlockedByWindows
                => text("GameStartBlockedByWindowsMessage", "Windows blocked a game file, usually through Smart App Control or another application control setting. Allow the game in Windows Security and try again."),
            GameStartSupportReason.Crashed
                => text("GameStartCrashedMessage", "The game stopped with an error while starting. Update your graphics card driver and try again. If it keeps happening, contact support and give them the code below."),
            GameStartSupportReason.ClosedByOtherProgram when systemInfo.SecurityProducts.Count > 0
                => Format(
                    text("GameStartClosedByOtherProgramWithProductFormat", "Another program closed the game right after start, most often security software ({0}). Add the game folder to its exceptions and try again."),
                    string.Join(", ", systemInfo.SecurityProducts)),
            GameStartSupportReason.ClosedByOtherProgram
                => text("GameStartClosedByOtherProgramMessage", "Another program closed the game right after start, most often security software. Add the game folder to its exceptions and try again."),
            GameStartSupportReason.ClosedBeforeWindow
                => text("GameStartClosedBeforeWindowMessage", "The game closed before its window appeared. This usually means the graphics card could not start DirectX. Update your graphics card driver and try again."),
            _
                => text("GameStartOtherMessage", "The game closed right after start. Check that your computer meets the system requirements and try again. If it keeps happening, contact support and give them the code below.")
        };

        // Startup notices that point at a likely cause and cannot be fixed by the downloads page.
        var hints = new List<string>();
        // Hints are independent: any combination of the three can be added, in this order.
        if (systemInfo.EmulatesOldWindows)
        {
            hints.Add(text("GameStartCompatibilityModeHint", "Compatibility mode is turned on for the game or the launcher. Turn it off in the file's Properties, on the Compatibility tab."));
        }
        if (systemInfo.IsWine)
        {
            hints.Add(text("GameStartWineHint", "The game runs through Wine or CrossOver. The download page lists the setups known to work."));
        }
        // Game memory is committed, not physically used, so judge it by what the system can commit.
        long? memory = systemInfo.CommitAvailableMb ?? systemInfo.AvailableRamMb;
        // Commit headroom is preferred and physical RAM is the fallback. If both are null, no
        // memory hint is added.
        if (memory is { } availableMb && availableMb < LowAvailableMemoryMb)
        {
            // The figure shown is whichever of the two values was chosen above, not always
            // physical RAM.
            hints.Add(Format(
                text("GameStartLowMemoryHintFormat", "Only {0} MB of memory was free. Close other programs before starting the game."),
                availableMb));
        }
        if (hints.Count > 0)
        {
            // A blank line separates the base message from the hints, which follow one per line.
            message = message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, hints);
        }

        // The fresh-download check comes first, so a missing or damaged game file always links to
        // the download page, even when newer Windows is also needed.
        if (needsFreshDownload)
        {
            return new GameClientStartAdvice(message, DownloadUrl, text("Download", "Download"));
        }

        // Everything else links to the system requirements: newer-Windows cases, blocked, crashed,
        // closed and other failures.
        return needsMissingLibraries
            ? new GameClientStartAdvice(message, LibrariesUrl, text("GameStartLibrariesButton", "Download libraries"))
            : new GameClientStartAdvice(message, SystemRequirementsUrl, text("GameStartSystemRequirementsButton", "System requirements"));
    }

    private static string Format(string format, object argument)
    {
        // Formats with the current culture. A translated format without {0} simply drops the
        // value, while malformed braces make string.Format throw a FormatException.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, argument);
    }
}
