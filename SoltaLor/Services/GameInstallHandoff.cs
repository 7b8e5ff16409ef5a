/*
 * Carries the data for a launcher-to-game install handoff: a request holding the target path,
 * language, shortcut choices, action and optional context snapshots, plus a result that is either
 * started or failed. It also holds an immutable progress snapshot that installers report while
 * they work. The snapshot fixes its time estimate when it is constructed. Its clamped byte count,
 * percentage and phase are all derived from the bytes and the stage, so consumers never compute
 * them from raw values.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Input;
using IniParser;
using IniParser.Model;

namespace SoltaLor.Services
{
    /// <summary>
    /// Every property has a public setter and a default, so a request built without setting a
    /// property still installs with both shortcuts enabled and records its creation time.
    /// </summary>
    public sealed class GameInstallHandoffRequest
    {
        public string HandoffToken { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        public string GameLanguageCode { get; set; } = "eneu";
        public bool CreateDesktopShortcut { get; set; } = true;
        public bool CreateStartMenuShortcut { get; set; } = true;
        public GameInstallHandoffAction Action { get; set; } = GameInstallHandoffAction.Install;

        public bool DeleteInterfaceSettings { get; set; }

        /// <summary>
        /// Stamped in UTC when the object is constructed, unless a creator overwrites it.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public RequestedInstallPathSource RequestedPathSource { get; set; }
        public string LauncherLanguageCode { get; set; } = string.Empty;
        /// <summary>
        /// Stays null when no launcher update check snapshot is attached to the request.
        /// </summary>
        public LauncherUpdateCheckResult? LauncherUpdateCheck { get; set; }
        public HandoffWindowPlacement? WindowPlacement { get; set; }
        public bool LanguagesChosenByPlayer { get; set; }
    }

    public sealed class HandoffWindowPlacement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }
    }

    public sealed class LauncherUpdateCheckResult
    {
        public DateTime CheckedAtUtc { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool UseBetaChannel { get; set; }
        public string LauncherVersion { get; set; } = string.Empty;
        public long LauncherBuild { get; set; }
    }

    public sealed class GameInstallHandoffResult
    {
        /// <summary>
        /// Being private, the constructor forces creation through Started or Failed. Null strings
        /// become empty so readers can use LauncherPath and Error without null checks.
        /// </summary>
        private GameInstallHandoffResult(bool success, string launcherPath, string error)
        {
            Success = success;
            LauncherPath = launcherPath ?? string.Empty;
            Error = error ?? string.Empty;
        }

        public bool Success { get; }
        public string LauncherPath { get; }
        public string Error { get; }

        public static GameInstallHandoffResult Started(string launcherPath)
        {
            return new GameInstallHandoffResult(true, launcherPath, string.Empty);
        }

        /// <summary>
        /// A failed result always carries an empty LauncherPath.
        /// </summary>
        public static GameInstallHandoffResult Failed(string error)
        {
            return new GameInstallHandoffResult(false, string.Empty, error);
        }
    }

    public sealed class GameInstallProgress
    {
        /// <summary>
        /// Null strings are normalized and ReportedAtUtc is stamped here. A caller-supplied
        /// estimate is kept only when it is positive. Otherwise the estimate is computed from bytes
        /// and rate.
        /// </summary>
        public GameInstallProgress(
            GameInstallStage stage,
            string message,
            long bytesCompleted = 0,
            long totalBytes = 0,
            long bytesPerSecond = 0,
            string fileName = "",
            string sourceName = "",
            long estimatedSecondsRemaining = 0)
        {
            Stage = stage;
            Message = message ?? string.Empty;
            BytesCompleted = bytesCompleted;
            TotalBytes = totalBytes;
            BytesPerSecond = bytesPerSecond;
            FileName = fileName ?? string.Empty;
            SourceName = sourceName ?? string.Empty;
            ReportedAtUtc = DateTime.UtcNow;
            EstimatedSecondsRemaining = estimatedSecondsRemaining > 0
                ? estimatedSecondsRemaining
                : CalculateEstimatedSecondsRemaining(
                    bytesCompleted,
                    totalBytes,
                    bytesPerSecond);
        }

        public GameInstallStage Stage { get; }
        public string Message { get; }
        public long BytesCompleted { get; }
        public long TotalBytes { get; }
        public long BytesPerSecond { get; }
        public string FileName { get; }
        public string SourceName { get; }
        public DateTime ReportedAtUtc { get; }
        public long EstimatedSecondsRemaining { get; }

        /// <summary>
        /// The value is clamped into 0..TotalBytes, so overshoot or negative counts cannot distort
        /// progress. For example, with TotalBytes 100, a BytesCompleted of 150 gives 100 and -5
        /// gives 0. An unknown total (zero or less) gives 0.
        /// </summary>
        public long ClampedBytesCompleted
        {
            get
            {
                if (TotalBytes <= 0)
                    return 0;

                return Math.Min(TotalBytes, Math.Max(0, BytesCompleted));
            }
        }

        /// <summary>
        /// Built on the clamped count, so the result stays within 0..100 and never divides by zero.
        /// For example, 25 of 200 bytes gives 12.5.
        /// </summary>
        public double Percent
        {
            get
            {
                if (TotalBytes <= 0)
                    return 0;

                return (double)ClampedBytesCompleted / TotalBytes * 100.0;
            }
        }

        /// <summary>
        /// Any stage not listed here, including future enum values, falls into Preparing.
        /// </summary>
        public GameInstallPhase Phase
        {
            get
            {
                return Stage switch
                {
                    GameInstallStage.Downloading or GameInstallStage.Verifying => GameInstallPhase.Download,
                    GameInstallStage.Extracting or GameInstallStage.Finalizing => GameInstallPhase.Install,
                    GameInstallStage.Completed => GameInstallPhase.Completed,
                    GameInstallStage.Failed => GameInstallPhase.Failed,
                    _ => GameInstallPhase.Preparing
                };
            }
        }

        /// <summary>
        /// Early stages report 0 and Finalizing or Completed report 100 whatever the byte counts.
        /// The transfer stages use the byte percentage, and so does any other stage, Failed
        /// included.
        /// </summary>
        public double PhasePercent
        {
            get
            {
                return Stage switch
                {
                    GameInstallStage.Preparing or GameInstallStage.FetchingManifest or GameInstallStage.ValidatingPath => 0,
                    GameInstallStage.Downloading or GameInstallStage.Verifying or GameInstallStage.Extracting => Percent,
                    GameInstallStage.Finalizing or GameInstallStage.Completed => 100,
                    _ => Percent
                };
            }
        }

        /// <summary>
        /// Returns 0 when the rate is unknown or nothing remains. Otherwise it rounds up to at
        /// least one second. For example, 1000 bytes left at 300 bytes per second gives ceil(3.33)
        /// = 4.
        /// </summary>
        private static long CalculateEstimatedSecondsRemaining(
            long bytesCompleted,
            long totalBytes,
            long bytesPerSecond)
        {
            if (bytesPerSecond <= 0 || totalBytes <= bytesCompleted)
                return 0;

            long bytesRemaining = totalBytes - bytesCompleted;
            return Math.Max(
                1,
                (long)Math.Ceiling((double)bytesRemaining / bytesPerSecond));
        }
    }
}
