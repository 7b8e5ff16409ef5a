/*
 * Reads the launcher's release metadata from an ordered list of mirrors and decides whether the
 * running build is behind the published one, or ahead of it when the server flags a rollback. The
 * actual replacement is handed to a separate updater executable. IsUpdateAvailableAsync and
 * GetChecksumsAsync both read the channel's key=value document through
 * DownloadTextFromMirrorsAsync, which remembers the mirror that answered so GetOrderedCandidates
 * tries it first next time. PerformUpdateAsync runs under a process-wide semaphore: it checks or
 * fetches the updater by MD5 and publisher signature, starts it, then ends the process. File
 * downloads bound the header wait and the silence between reads, and insist on the announced
 * length. Static helpers reuse or refresh earlier check results and remove leftover update files
 * at startup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SoltaLor.Assets.Resources;
using SoltaLor.Views;
using AlteRio.Downloads;

namespace SoltaLor.Services
{
    /// <summary>
    /// Each instance is bound to one channel, fixed at construction, and to one content root. The
    /// semaphore, the bootstrap check result and the cleanup helpers are static and shared by all
    /// instances.
    /// </summary>
    public class LauncherUpdateService : IDisposable
    {
        /// <summary>
        /// Cancelled by Dispose. Downloads link their own token sources to it, so disposing the
        /// service aborts a running download, and PerformUpdateAsync's wait for the semaphore uses
        /// it as well.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Static with a count of one, so only one update can run per process across all instances.
        /// TryRemoveUpdaterAsync takes the same semaphore so the updater file is never deleted
        /// while an update is using it.
        /// </summary>
        private static readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Age past which a leftover launcher backup counts as expired and is deleted by
        /// ProcessFailedUpdateBackups, measured from the file's creation time.
        /// </summary>
        private static readonly TimeSpan LauncherUpdaterBackupRetention = TimeSpan.FromHours(48);
        // Allowed silence between two received pieces of an updater download.
        internal static readonly TimeSpan DownloadInactivityTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Only bounds the wait for response headers in DownloadFileSimpleAsync. The body is
        /// bounded per read by DownloadInactivityTimeout instead.
        /// </summary>
        private static readonly TimeSpan ResponseHeadersTimeout = TimeSpan.FromSeconds(30);
        internal const string UpdaterFileName = "LauncherUpdater.exe";
        internal const string LauncherUpdaterBackupFileName = "Launcher.exe.backup";
        internal bool LastCheckFoundOlderRelease { get; private set; }
        /// <summary>
        /// Trimmed version string from the server's metadata. It stays null until a check gets far
        /// enough to parse both the local and the server version.
        /// </summary>
        internal string? LastCheckServerVersion { get; private set; }
        /// <summary>
        /// Set by DownloadFileSimpleAsync on every non-cancellation failure and cleared at the
        /// start of DownloadUpdaterAsync. It becomes the Cause of a connection failure so the user
        /// message can inspect the transport error.
        /// </summary>
        private Exception? _lastDownloadFailure;
        /// <summary>
        /// Chosen from the channel in the constructor and passed to the mirror catalog for every
        /// candidate list. Beta and stable files therefore never come from the same root.
        /// </summary>
        private readonly DownloadContentRoot _contentRoot;
        private readonly bool _useBetaChannel;
        private readonly string _baseDirectory;
        private readonly string _logFile;
        private readonly bool _debugEnabled;
        /// <summary>
        /// Provider of the mirror that last returned valid metadata or a verified file.
        /// GetOrderedCandidates moves its candidates to the front; while it is null the catalog's
        /// own order is kept.
        /// </summary>
        private DownloadProvider? _preferredProvider;
        /// <summary>
        /// True only when the last IsUpdateAvailableAsync parsed both versions.
        /// CheckAvailabilityAsync and CreateCheckResult use it to tell a real answer from a failed
        /// check.
        /// </summary>
        private bool _lastCheckCompared;

        /// <summary>
        /// Passing null makes the private constructor detect the channel from the install folder.
        /// </summary>
        public LauncherUpdateService() : this(null) { }

        /// <summary>
        /// Forces the channel instead of detecting it, for callers that already know which metadata
        /// document they need.
        /// </summary>
        internal static LauncherUpdateService ForChannel(bool useBetaChannel) => new(useBetaChannel);

        /// <summary>
        /// The log path is built from DateTime.Now once here, so every message from one instance
        /// goes to the same file even if the instance outlives the day.
        /// </summary>
        private LauncherUpdateService(bool? useBetaChannel)
        {
            _baseDirectory = LauncherLogStorage.BaseDirectory;
            _logFile = LauncherLogStorage.ResolveLogPath(
                _baseDirectory,
                LauncherLogStorage.GetLauncherUpdateLogFileName(DateTime.Now));
            // Debug mode and the log path must be set before the channel is resolved, because the
            // LogMessage call at the end of the constructor reads both.
            _debugEnabled = DetermineDebugEnabled();
            _useBetaChannel = useBetaChannel ?? DetermineUseBetaChannel();
            _contentRoot = _useBetaChannel ? DownloadContentRoot.LauncherBeta : DownloadContentRoot.Launcher;
            Console.WriteLine($"[LAUNCHER_UPDATE] Channel: {(_useBetaChannel ? "BETA" : "STABLE")}, Mirrors: AWS -> BunnyCDN -> Origin");
            LogMessage($"Channel: {(_useBetaChannel ? "BETA" : "STABLE")}, Mirrors: AWS -> BunnyCDN -> Origin");
        }

        /// <summary>
        /// Error messages are always written. Info messages are written only in debug mode. A
        /// failure to write the log is swallowed so logging can never break an update.
        /// </summary>
        private void LogMessage(string message, bool isError = false)
        {
            if (!isError && !_debugEnabled)
            {
                return;
            }

            try
            {
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {(isError ? "ERROR: " : "INFO: ")}{message}";
                File.AppendAllText(_logFile, logMessage + Environment.NewLine);
                Console.WriteLine(logMessage);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Debug logging is on if any of three sources says so, checked in order: the
        /// LAUNCHER_UPDATE_DEBUG environment variable set to 1 or true, an UpdateDebug entry in the
        /// [Launcher] section of the ini file next to the executable, or a launcher_update.debug
        /// marker file in the log base directory. Any error counts as off.
        /// </summary>
        private bool DetermineDebugEnabled()
        {
            try
            {
                string? envVar = Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_DEBUG");
                if (!string.IsNullOrWhiteSpace(envVar))
                {
                    if (envVar == "1" || envVar.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                try
                {
                    // Uses the folder of the running executable and falls back to the application
                    // base directory when the process path is unavailable.
                    string melroTraIniPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
                    if (File.Exists(melroTraIniPath))
                    {
                        string[] lines = File.ReadAllLines(melroTraIniPath);
                        bool inLauncherSection = false;
                        foreach (string line in lines)
                        {
                            string trimmed = line.Trim();
                            // Any other bracketed header ends the [Launcher] section, so an
                            // UpdateDebug key under a different section is ignored.
                            if (trimmed == "[Launcher]")
                            {
                                inLauncherSection = true;
                            }
                            else if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                            {
                                inLauncherSection = false;
                            }
                            else if (inLauncherSection && trimmed.StartsWith("UpdateDebug", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the text between the first and the second '=' is read. For
                                // example, "UpdateDebug = true" yields "true" after trimming and
                                // enables logging.
                                string[] parts = trimmed.Split('=');
                                if (parts.Length >= 2)
                                {
                                    string val = parts[1].Trim();
                                    if (val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Looked up in the log base directory, not next to the executable like the ini
                // file.
                if (File.Exists(Path.Combine(LauncherLogStorage.BaseDirectory, "launcher_update.debug")))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the server's version is newer, or for a stable rollback when it
        /// is older. Every failure returns false, including unreachable mirrors, missing keys and
        /// unparsable versions. _lastCheckCompared and LastCheckServerVersion tell callers whether
        /// a real comparison took place.
        /// </summary>
        public async Task<bool> IsUpdateAvailableAsync()
        {
            // Reset first so a check that fails before comparing leaves no stale state from an
            // earlier call on the same instance.
            _lastCheckCompared = false;
            // True while the last check rejected the update because the server's version is older than
            // the local build. The flag is cleared on every check.
            LastCheckFoundOlderRelease = false;
            LastCheckServerVersion = null;
            try
            {
                // The current Unix time in seconds is passed as the candidate's version value, so
                // each check builds a request that a cache has not seen before.
                long unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                if (_useBetaChannel)
                {
                    // AWS S3+CloudFront -> BunnyCDN -> origin, every attempt capped at 10 s.
                    string? betaInfo = await DownloadTextFromMirrorsAsync("beta_info.txt", unixTime.ToString(), "LauncherUpdate_BetaCheck");
                    // Reached only when a mirror answered with blank text. When all mirrors fail,
                    // an exception is thrown and the catch at the end returns false.
                    if (string.IsNullOrWhiteSpace(betaInfo)) return false;

                    Dictionary<string, string> parsedInfo = ParseKeyValueContent(betaInfo);
                    parsedInfo.TryGetValue("version", out string? serverBetaVersion);
                    parsedInfo.TryGetValue("build", out string? serverBetaBuild);
                    parsedInfo.TryGetValue("md5", out string? serverBetaHash);
                    parsedInfo.TryGetValue("filename", out string? serverBetaFileName);

                    LogMessage($"Parsed metadata: version='{serverBetaVersion}', build='{serverBetaBuild}', md5='{serverBetaHash}', filename='{serverBetaFileName}'");

                    if (string.IsNullOrWhiteSpace(serverBetaVersion)) return false;

                    var (localVersion, localBuild) = GetLocalBuildInfo();
                    LogMessage($"Local version='{localVersion}', local build='{localBuild}'");

                    // The Version constructor throws on malformed text such as "1.x". That happens
                    // before _lastCheckCompared is set, so the catch returns false and the check
                    // counts as not compared.
                    var localVer = new Version(localVersion);
                    var serverVer = new Version(serverBetaVersion);
                    _lastCheckCompared = true;
                    LastCheckServerVersion = serverBetaVersion.Trim();

                    int versionComparison = localVer.CompareTo(serverVer);

                    if (versionComparison < 0)
                    {
                        Console.WriteLine($"[LAUNCHER_UPDATE][BETA] Update needed by version. Local: {localVer}, Server: {serverVer}");
                        return true;
                    }
                    // A missing or non-numeric build on the server means equal versions never
                    // trigger an update.
                    if (versionComparison == 0 && long.TryParse(serverBetaBuild, out long serverBetaBuildNumber))
                    {
                        if (serverBetaBuildNumber > localBuild)
                        {
                            Console.WriteLine($"[LAUNCHER_UPDATE][BETA] Update needed by build number. Local: {localBuild}, Server: {serverBetaBuildNumber}");
                            return true;
                        }
                    }

                    Console.WriteLine($"[LAUNCHER_UPDATE][BETA] No update needed. Local: {localVersion} (build {localBuild}), Server: {serverBetaVersion} (build {serverBetaBuild})");
                    return false;
                }

                // Stable path. Unlike beta, it also reads a flags key that can suppress the update
                // or turn the comparison around.
                string? stableInfo = await DownloadTextFromMirrorsAsync("launcher_info.txt", unixTime.ToString(), "LauncherUpdate_StableCheck");
                if (string.IsNullOrWhiteSpace(stableInfo)) return false;

                Dictionary<string, string> stable = ParseKeyValueContent(stableInfo);
                stable.TryGetValue("version", out string? serverVersion);
                stable.TryGetValue("build", out string? serverBuild);
                stable.TryGetValue("flags", out string? serverFlags);

                if (string.IsNullOrWhiteSpace(serverVersion)) return false;

                var (stableLocalVersion, stableLocalBuild) = GetLocalBuildInfo();
                Version localStableVer = new(stableLocalVersion);
                Version serverStableVer = new(serverVersion);
                _lastCheckCompared = true;
                LastCheckServerVersion = serverVersion.Trim();

                // The patch_update flag suppresses the launcher update entirely. The comparison
                // still counts as done, so callers see a definite no-update answer rather than a
                // failed check.
                if (!string.IsNullOrWhiteSpace(serverFlags) && serverFlags.Equals("patch_update", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // A rollback flag reverses the direction: the server's older release is then the
                // target.
                bool isRollback = !string.IsNullOrWhiteSpace(serverFlags) &&
                                  serverFlags.Equals("rollback", StringComparison.OrdinalIgnoreCase);

                int comparison = localStableVer.CompareTo(serverStableVer);

                if (!isRollback)
                {
                    if (comparison < 0) return true;
                    if (comparison == 0 && long.TryParse(serverBuild, out long serverBuildLong) && serverBuildLong > stableLocalBuild)
                        return true;

                    LastCheckFoundOlderRelease = comparison > 0
                        || comparison == 0 && long.TryParse(serverBuild, out long rollbackBuild) && rollbackBuild < stableLocalBuild;

                    return false;
                }

                if (comparison > 0) return true;
                if (comparison == 0 && long.TryParse(serverBuild, out long serverVersionBuild) && stableLocalBuild > serverVersionBuild)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                // Any exception lands here, whether every mirror failed or a version was
                // malformed, and results in no update.
                Console.WriteLine($"[LAUNCHER_UPDATE] Version check failed: {ex.Message}");
                return false;
            }
        }

        private (string version, long build) GetLocalBuildInfo()
        {
            try
            {
                string? processPath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(processPath);
                    string fileVer = versionInfo.FileVersion ?? "0.0.0.0";
                    string prodVer = versionInfo.ProductVersion ?? "";

                    long localBuild = 0;
                    Match match = Regex.Match(prodVer, @"\+build(\d+)");
                    if (match.Success)
                    {
                        long.TryParse(match.Groups[1].Value, out localBuild);
                    }

                    return (fileVer, localBuild);
                }
            }
            catch { }
            return ("0.0.0.0", 0);
        }

        // The update check already performed by the bootstrapper before the launcher executed.
        internal static LauncherUpdateCheckResult? BootstrapUpdateCheck { get; set; }

        // How long an earlier negative check may be reused.
        internal static readonly TimeSpan HandoffUpdateCheckFreshness = TimeSpan.FromMinutes(10);

        // Within this age the bootstrapper's check is left alone; past it the check runs again.
        internal static readonly TimeSpan BootstrapUpdateCheckRefreshAge = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan BootstrapUpdateCheckRefreshTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Only a stored negative result is refreshed. A positive one is left as it is, and one
        /// younger than five minutes is kept. Otherwise the check runs again with a short time
        /// limit; a timeout or error clears the stored result, so later code cannot rely on it.
        /// </summary>
        internal static async Task RefreshBootstrapUpdateCheckIfStaleAsync()
        {
            LauncherUpdateCheckResult? result = BootstrapUpdateCheck;
            // A result that already says an update is available is never rechecked.
            if (result == null || result.UpdateAvailable)
            {
                return;
            }

            TimeSpan age = DateTime.UtcNow - result.CheckedAtUtc;
            // A negative age, for example after the clock moved backwards, is not treated as fresh
            // and causes a recheck.
            if (age >= TimeSpan.Zero && age < BootstrapUpdateCheckRefreshAge)
            {
                return;
            }

            try
            {
                using var updateService = new LauncherUpdateService();
                Task<bool> check = updateService.IsUpdateAvailableAsync();

                // A check that has not answered in 8 s is dropped instead of waited for.
                Task completed = await Task.WhenAny(check, Task.Delay(BootstrapUpdateCheckRefreshTimeout))
                    .ConfigureAwait(false);
                // The delay won the race, meaning the check took longer than eight seconds.
                if (!ReferenceEquals(completed, check))
                {
                    BootstrapUpdateCheck = null;
                    return;
                }

                bool updateAvailable = await check.ConfigureAwait(false);
                // CreateCheckResult returns null when the check never compared versions, so a
                // failed recheck also clears the stored result.
                BootstrapUpdateCheck = updateService.CreateCheckResult(updateAvailable, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LAUNCHER_UPDATE] Could not renew the setup file's update check: " + ex.Message);
                BootstrapUpdateCheck = null;
            }
        }

        /// <summary>
        /// Returns null when no comparison happened, for example when metadata was unreachable.
        /// "Unknown" is therefore never reported as "no update". The server version is included
        /// only when an update is available.
        /// </summary>
        internal static async Task<LauncherUpdateAvailability?> CheckAvailabilityAsync()
        {
            using var updateService = new LauncherUpdateService();
            bool updateAvailable = await updateService.IsUpdateAvailableAsync().ConfigureAwait(false);
            if (!updateService._lastCheckCompared)
            {
                return null;
            }

            return new LauncherUpdateAvailability(
                updateAvailable,
                updateAvailable ? updateService.LastCheckServerVersion : null);
        }

        /// <summary>
        /// Records the local version and build together with the answer so CanReuseCheck can reject
        /// the result once a different launcher binary is running. Returns null for a check that
        /// never compared versions.
        /// </summary>
        internal LauncherUpdateCheckResult? CreateCheckResult(bool updateAvailable, DateTime checkedAtUtc)
        {
            if (!_lastCheckCompared)
            {
                return null;
            }

            var (localVersion, localBuild) = GetLocalBuildInfo();
            return new LauncherUpdateCheckResult
            {
                CheckedAtUtc = checkedAtUtc,
                UpdateAvailable = updateAvailable,
                UseBetaChannel = _useBetaChannel,
                LauncherVersion = localVersion,
                LauncherBuild = localBuild
            };
        }

        /// <summary>
        /// Reads the running binary's version and build, then applies the static rules below with
        /// this instance's channel.
        /// </summary>
        internal bool CanReuseCheck(LauncherUpdateCheckResult? earlierCheck, DateTime nowUtc)
        {
            var (localVersion, localBuild) = GetLocalBuildInfo();
            return CanReuseCheck(earlierCheck, _useBetaChannel, localVersion, localBuild, nowUtc);
        }

        /// <summary>
        /// Only a negative result can be reused. It must be at most ten minutes old, must not lie
        /// in the future, and must have been made for the same channel, version and build. Example:
        /// a result 9 minutes old for the same build is reused; one 11 minutes old, or one made
        /// before the launcher build changed, is not.
        /// </summary>
        internal static bool CanReuseCheck(
            LauncherUpdateCheckResult? earlierCheck,
            bool useBetaChannel,
            string localVersion,
            long localBuild,
            DateTime nowUtc)
        {
            // A positive result is never reused, so an update that is available is always
            // confirmed by a fresh check.
            if (earlierCheck == null || earlierCheck.UpdateAvailable)
            {
                return false;
            }

            TimeSpan age = nowUtc - earlierCheck.CheckedAtUtc;
            return age >= TimeSpan.Zero
                && age <= HandoffUpdateCheckFreshness
                && earlierCheck.UseBetaChannel == useBetaChannel
                && earlierCheck.LauncherBuild == localBuild
                && string.Equals(earlierCheck.LauncherVersion, localVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs in this order: take the global semaphore, show the progress window, check or
        /// download the updater, verify its signature, start it, then exit the process from a
        /// background task. Returns true once the updater has started. On failure it closes the
        /// window, shows an error dialog with a retry and returns false.
        /// </summary>
        public async Task<bool> PerformUpdateAsync(Action? exitProcess = null)
        {
            // Waits at most one second for the semaphore. A second update requested while one runs
            // is refused instead of queued. The finally block is reached only after the semaphore
            // was taken, which keeps its Release balanced.
            if (!await _updateSemaphore.WaitAsync(1000, _cancellationTokenSource.Token))
            {
                LogMessage("Another update process is already running", true);
                return false;
            }

            // Assigned on the UI thread and read later by the catch and finally blocks, which is
            // why the null checks stay even after creation.
            DownloadProgressWindow? progressWindow = null;
            try
            {
                ThrowIfDisposed();

                Console.WriteLine("[LAUNCHER_UPDATE] Starting update process...");
                LogMessage("Starting launcher update process");

                // The window must be created and shown on the UI thread, and the await ensures it
                // exists before progress updates are sent.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressWindow = new DownloadProgressWindow
                    {
                        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                        Topmost = true,
                        ShowInTaskbar = true
                    };
                    progressWindow.SetIsBeta(_useBetaChannel);
                    progressWindow.Show();
                    progressWindow.UpdateProgress(0, Resources.ResourceManager.GetString("StartingUpdaterEllipsis", Resources.Culture) ?? string.Empty);
                });

                // Gives the window time to render before the update work starts.
                await Task.Delay(500);

                string updaterPath = Path.Combine(_baseDirectory, UpdaterFileName);
                bool downloadUpdater = false;

                // A missing updater must be downloaded. An existing one is kept only if it matches
                // the published MD5, when there is one, and carries the publisher's signature.
                if (!File.Exists(updaterPath))
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] LauncherUpdater.exe not found, downloading...");
                    LogMessage("LauncherUpdater.exe not found, downloading from server");
                    downloadUpdater = true;
                }
                else
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] Verifying existing LauncherUpdater.exe...");
                    LogMessage("Verifying existing LauncherUpdater.exe");

                    var checksums = await GetChecksumsAsync();
                    // When the metadata has no updater checksum, the existing file is kept at this
                    // step. The signature check below and the one before launch still apply.
                    if (checksums != null && checksums.TryGetValue(UpdaterFileName, out string? expectedMd5))
                    {
                        string actualMd5 = CalculateMD5(updaterPath);
                        if (!string.Equals(actualMd5, expectedMd5, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"[LAUNCHER_UPDATE] LauncherUpdater.exe MD5 mismatch. Expected: {expectedMd5}, Actual: {actualMd5}");
                            LogMessage($"LauncherUpdater.exe MD5 mismatch. Expected: {expectedMd5}, Actual: {actualMd5}", true);
                            downloadUpdater = true;
                        }
                        else
                        {
                            Console.WriteLine("[LAUNCHER_UPDATE] LauncherUpdater.exe MD5 verification passed");
                            LogMessage("LauncherUpdater.exe MD5 verification passed");
                        }
                    }
                    else
                    {
                        Console.WriteLine("[LAUNCHER_UPDATE] No updater checksum available, using existing file");
                        LogMessage("No updater checksum available, using existing file");
                    }

                    // The checksum above only ties a file name to its bytes, so the file also has to
                    // carry the publisher's signature before it may be started again.
                    if (!downloadUpdater
                        && !PublisherSignatureVerifier.IsFromExpectedPublisher(updaterPath, out string existingRejection))
                    {
                        LogMessage($"Existing LauncherUpdater.exe rejected ({existingRejection}); downloading it again", true);
                        downloadUpdater = true;
                    }
                }

                // A failed download is tolerated only when an older updater file is still present.
                // The signature check after this block then decides whether that file may run.
                if (downloadUpdater)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        progressWindow?.UpdateProgress(10, Resources.ResourceManager.GetString("DownloadingUpdaterEllipsis", Resources.Culture) ?? string.Empty);
                    });

                    // DownloadUpdaterAsync reports failures through its result instead of
                    // throwing. Only the branch below turns a failure into an exception.
                    var downloadResult = await DownloadUpdaterAsync();
                    if (!downloadResult.Success)
                    {
                        // A metadata or transport error is allowed to start an older copy only when that
                        // copy is already present. A missing updater remains a hard failure so a manually
                        // deleted updater cannot hide a connection problem behind a silent fallback.
                        if (!File.Exists(updaterPath))
                        {
                            throw new LauncherUpdaterDownloadException(
                                downloadResult.FailureKind,
                                "Failed to download LauncherUpdater.exe. " + downloadResult.ErrorMessage,
                                downloadResult.Cause);
                        }

                        Console.WriteLine("[LAUNCHER_UPDATE] New LauncherUpdater.exe unavailable, starting the existing one");
                        LogMessage($"New LauncherUpdater.exe could not be downloaded ({downloadResult.ErrorMessage}); starting the existing updater instead", true);
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            progressWindow?.UpdateProgress(50, Resources.ResourceManager.GetString("UpdaterDownloadedStartingEllipsis", Resources.Culture) ?? string.Empty);
                        });
                    }
                }

                // This final check covers every path: a freshly downloaded file, a verified
                // existing file, and the older copy kept after a failed download.
                if (!PublisherSignatureVerifier.IsFromExpectedPublisher(updaterPath, out string rejection))
                {
                    throw new LauncherUpdaterDownloadException(
                        LauncherUpdaterDownloadFailure.SignatureRejected,
                        $"LauncherUpdater.exe was not started: {rejection}");
                }

                // UseShellExecute starts the updater as a separate process. The working directory
                // is the launcher folder, which is where the updater file was verified.
                var updaterInfo = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    UseShellExecute = true,
                    WorkingDirectory = _baseDirectory,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                Console.WriteLine($"[LAUNCHER_UPDATE] Starting external updater: {updaterPath}");
                LogMessage("Starting external updater (standalone mode)");

                // Process.Start returns null when no new process was started. That case is treated
                // as a failure to start the updater.
                var process = Process.Start(updaterInfo);
                if (process == null)
                {
                    throw new Exception(Resources.ResourceManager.GetString("FailedToStartLauncherUpdater", Resources.Culture));
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressWindow?.UpdateProgress(100, Resources.ResourceManager.GetString("UpdaterStartedLauncherWillCloseEllipsis", Resources.Culture) ?? string.Empty);
                });

                // Waits at least one second, and up to the three-second flush of pending error
                // reports, before the launcher shuts down.
                await Task.WhenAll(Task.Delay(1000), Task.Run(() => App.TryFlushErrorReports(TimeSpan.FromSeconds(3))));

                // The exit runs in a separate task so this method can still return true to its
                // caller. After one more second the optional exitProcess callback runs on the UI
                // thread, and then the process exits regardless of whether the callback succeeded.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000);

                    if (exitProcess != null)
                    {
                        try
                        {
                            await Dispatcher.UIThread.InvokeAsync(exitProcess);
                        }
                        catch (Exception dispatcherException)
                        {
                            Console.WriteLine($"[LAUNCHER_UPDATE] Closing the open launcher for the update failed: {dispatcherException.Message}");
                        }
                    }

                    Environment.Exit(0);
                });

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAUNCHER_UPDATE] Update failed: {ex.Message}");
                LogMessage($"Update failed: {ex.Message}", true);

                // The user message is chosen from the exception type and failure kind, so the
                // progress window and the dialog show the same text.
                string userMessage = GetLauncherUpdateUserMessage(ex);

                // Only a window that is still open is updated and closed. AllowClose has to come
                // before Close for the close to go through.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (progressWindow != null && !progressWindow.IsClosed)
                    {
                        progressWindow.UpdateProgress(0, userMessage);
                        progressWindow.AllowClose();
                        progressWindow.Close();
                    }
                });

                // The dialog's retry runs a whole new update with a fresh service instance,
                // passing on the same exitProcess callback. The short delay lets the dialog close
                // before the next progress window opens.
                await UserFacingErrorService.Default.ShowDialogAsync(
                    new UserFacingErrorRequest(
                        Category: "LauncherSelfUpdateFailed",
                        Title: Resources.ResourceManager.GetString("UpdaterDownloadErrorTitle", Resources.Culture) ?? string.Empty,
                        Message: userMessage,
                        Exception: ex,
                        DiagnosticEntryPrefix: "launcher_self_update",
                        DiagnosticText: $"channel={(_useBetaChannel ? "beta" : "stable")}",
                        RetryAction: async () =>
                        {
                            await Task.Delay(300).ConfigureAwait(false);
                            // A new instance is used because this one may be disposed by its owner
                            // by the time the retry runs.
                            using var retryService = new LauncherUpdateService();
                            await retryService.PerformUpdateAsync(exitProcess).ConfigureAwait(false);
                        },
                        ShowRunAsAdministratorButton: ShouldOfferRunAsAdministrator(ex)),
                    () => ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)).ConfigureAwait(false);

                return false;
            }
            finally
            {
                // Closes the window even when the success path returns, then always releases the
                // semaphore. The nested finally releases it even if closing the window throws.
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (progressWindow != null && !progressWindow.IsClosed)
                        {
                            progressWindow.AllowClose();
                            progressWindow.Close();
                        }
                    });
                }
                catch (Exception cleanupEx)
                {
                    LogMessage($"Cleanup error: {cleanupEx.Message}", true);
                }
                finally
                {
                    _updateSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Fetches the updater's expected MD5 from the channel metadata, then tries each mirror in
        /// order into a temporary file. A mirror that serves a file with the wrong hash gets one
        /// retry past its cache. The first verified file replaces the updater in place. A signature
        /// rejection ends the whole download at once.
        /// </summary>
        private async Task<DownloadResult> DownloadUpdaterAsync()
        {
            try
            {
                var checksums = await GetChecksumsAsync();

                // Without a published checksum for the updater there is nothing to verify the download
                // against, and an unverified updater is never started. The server having no checksum at
                // all and the updater having no checksum entry are the same problem.
                if (checksums == null
                    || !checksums.TryGetValue(UpdaterFileName, out string? expectedMd5))
                {
                    LogMessage($"No updater checksum found in metadata", true);
                    return new DownloadResult
                    {
                        Success = false,
                        ErrorMessage = Resources.ResourceManager.GetString("UpdaterChecksumMissingMessage", Resources.Culture),
                        FailureKind = LauncherUpdaterDownloadFailure.MetadataIncomplete
                    };
                }

                // The trimmed hash is used only as the version value for the candidate URLs.
                // Verification compares hashes case-insensitively.
                string actualExpectedMd5 = expectedMd5.Trim();

                string tempPath = Path.Combine(_baseDirectory, "LauncherUpdater.exe.tmp");
                string finalPath = Path.Combine(_baseDirectory, UpdaterFileName);

                // The expected hash serves as the version value, so a new updater release produces
                // new request URLs.
                IReadOnlyList<DownloadRequestCandidate> updaterCandidates = GetOrderedCandidates(UpdaterFileName, actualExpectedMd5);
                // Starts true only when there are candidates. With an empty list the failure is
                // reported as a connection problem, not a verification problem.
                bool onlyVerificationFailed = updaterCandidates.Count > 0;
                _lastDownloadFailure = null;

                foreach (DownloadRequestCandidate candidate in updaterCandidates)
                {
                    var attemptResult = await TryDownloadUpdaterAsync(candidate, tempPath, expectedMd5);
                    if (attemptResult == UpdaterAttemptResult.SignatureRejected)
                    {
                        return new DownloadResult
                        {
                            Success = false,
                            ErrorMessage = "The downloaded LauncherUpdater.exe is not signed by AlteRio Games",
                            FailureKind = LauncherUpdaterDownloadFailure.SignatureRejected
                        };
                    }

                    // A proxy may still hand back a previously stored body; ask it once more past its cache.
                    if (attemptResult == UpdaterAttemptResult.VerificationFailed)
                    {
                        LogMessage($"{candidate.ProviderName} served an outdated LauncherUpdater.exe, retrying past its cache", true);
                        attemptResult = await TryDownloadUpdaterAsync(
                            DownloadMirrorCatalog.BuildUncachedCandidate(candidate.Mirror, UpdaterFileName),
                            tempPath,
                            expectedMd5);
                    }

                    if (attemptResult != UpdaterAttemptResult.Verified)
                    {
                        // Example: mirror A fails to connect, B serves a wrong hash twice, C fails
                        // to connect. The flag becomes false, so the result is a connection
                        // failure with C's exception as the cause. Only when every mirror failed
                        // verification is the result a verification failure.
                        onlyVerificationFailed &= attemptResult == UpdaterAttemptResult.VerificationFailed;
                        continue;
                    }

                    // The mirror that delivered a verified updater is tried first on later
                    // requests from this instance.
                    _preferredProvider = candidate.Mirror.Provider;

                    // The old updater is overwritten only after the new file passed both the hash
                    // and the signature check.
                    File.Move(tempPath, finalPath, true);

                    Console.WriteLine("[LAUNCHER_UPDATE] LauncherUpdater.exe downloaded successfully");
                    LogMessage("LauncherUpdater.exe downloaded and verified successfully");
                    return new DownloadResult { Success = true, ErrorMessage = null };
                }

                // The resource text is formatted with the number of mirrors tried.
                string aggregateMessage = string.Format(
                    Resources.ResourceManager.GetString("UpdaterDownloadFailedAfterAttemptsFormat", Resources.Culture) ?? string.Empty,
                    updaterCandidates.Count);

                // A verification-only failure carries no cause because no transport exception is
                // involved.
                return new DownloadResult
                {
                    Success = false,
                    ErrorMessage = aggregateMessage,
                    FailureKind = onlyVerificationFailed
                        ? LauncherUpdaterDownloadFailure.Verification
                        : LauncherUpdaterDownloadFailure.Connection,
                    Cause = onlyVerificationFailed ? null : _lastDownloadFailure
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAUNCHER_UPDATE] Failed to download updater: {ex.Message}");
                LogMessage($"Failed to download updater: {ex.Message}", true);
                return new DownloadResult
                {
                    Success = false,
                    ErrorMessage = $"Download error: {ex.Message}",
                    FailureKind = LauncherUpdaterDownloadFailure.Unexpected
                };
            }
        }

        /// <summary>
        /// Downloads one candidate into the temporary path, then checks the MD5 and the publisher
        /// signature. Any failed check deletes the file again. The returned value tells the caller
        /// whether to move on to the next mirror, retry past the cache, or stop.
        /// </summary>
        private async Task<UpdaterAttemptResult> TryDownloadUpdaterAsync(
            DownloadRequestCandidate candidate,
            string tempPath,
            string updaterMd5)
        {
            // A leftover temporary file from an earlier attempt is removed first. If removal
            // fails, FileMode.Create in the writer truncates it anyway.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { }
            }

            Console.WriteLine($"[LAUNCHER_UPDATE] Downloading updater from {candidate.ProviderName}: {candidate.Uri}");
            LogMessage($"Downloading updater from {candidate.ProviderName}: {candidate.Uri}");

            bool downloadSuccess = await DownloadFileSimpleAsync(candidate, tempPath);
            if (!downloadSuccess)
            {
                LogMessage($"Updater download failed on {candidate.ProviderName}", true);
                return UpdaterAttemptResult.DownloadFailed;
            }

            if (!File.Exists(tempPath))
            {
                LogMessage($"Downloaded updater file not found", true);
                return UpdaterAttemptResult.DownloadFailed;
            }

            // VerifyMd5 logs the mismatch itself; the hash is calculated again here only to show
            // the actual value in the message.
            if (!VerifyMd5(tempPath, updaterMd5))
            {
                string actualHash = CalculateMD5(tempPath);
                string msg = $"MD5 verification failed for LauncherUpdater.exe. Expected: {updaterMd5}, Actual: {actualHash}";
                Console.WriteLine($"[LAUNCHER_UPDATE] ERROR: {msg}");
                LogMessage(msg, true);
                try { File.Delete(tempPath); }
                catch { }
                return UpdaterAttemptResult.VerificationFailed;
            }

            // Checked before the file replaces the previous updater or may be started. The caller turns
            // this into a hard failure: a signature rejection is never sent to another mirror.
            if (!PublisherSignatureVerifier.IsFromExpectedPublisher(tempPath, out string signatureError))
            {
                LogMessage($"LauncherUpdater.exe from {candidate.ProviderName} rejected: {signatureError}", true);
                try { File.Delete(tempPath); }
                catch { }
                return UpdaterAttemptResult.SignatureRejected;
            }

            return UpdaterAttemptResult.Verified;
        }

        /// <summary>
        /// Only Verified lets the file replace the updater. VerificationFailed earns one retry past
        /// the cache, SignatureRejected stops all mirrors, and DownloadFailed moves on to the next
        /// mirror.
        /// </summary>
        private enum UpdaterAttemptResult
        {
            Verified,
            DownloadFailed,
            VerificationFailed,
            SignatureRejected
        }

        // Reads exactly the one metadata document of the channel this service is bound to.
        internal async Task<SetupRelease?> GetReleaseAsync()
        {
            // A millisecond timestamp is the cache-busting value. When all mirrors fail, the
            // thrown exception is logged and null is returned; SetupRelease.Parse then receives
            // whatever the document contained.
            try
            {
                string? content = await DownloadTextFromMirrorsAsync(
                    _useBetaChannel ? "beta_info.txt" : "launcher_info.txt",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    "LauncherUpdate_SetupRelease");
                return SetupRelease.Parse(ParseKeyValueContent(content));
            }
            catch (Exception ex)
            {
                LogMessage($"Release metadata unavailable: {ex.Message}", true);
                return null;
            }
        }

        /// <summary>
        /// Tries the release on each mirror until one delivers a file with the expected MD5.
        /// Cancellation is checked before each mirror and is passed through to the download. A
        /// mirror whose file fails the hash gets one retry past its cache. Returns false, with the
        /// destination file deleted, when every mirror failed.
        /// </summary>
        internal async Task<bool> DownloadLauncherReleaseAsync(
            SetupRelease release,
            string destinationPath,
            Action<long, long?>? onProgress,
            CancellationToken cancellationToken)
        {
            // The release's cache-busting value is used as the version, so mirrors are asked for a
            // URL specific to this release.
            foreach (var candidate in GetOrderedCandidates(release.FileName, release.CacheBuster))
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool success = await TryDownloadReleaseAsync(candidate, destinationPath, release.Md5, onProgress, cancellationToken);

                // When the proxy served an outdated body under this name, the retry asks that proxy
                // past its cache and then verifies the file exactly like every other mirror.
                if (!success && File.Exists(destinationPath))
                {
                    LogMessage($"{candidate.ProviderName} served an outdated {release.FileName}, retrying past its cache", true);
                    success = await TryDownloadReleaseAsync(
                        DownloadMirrorCatalog.BuildUncachedCandidate(candidate.Mirror, release.FileName),
                        destinationPath,
                        release.Md5,
                        onProgress,
                        cancellationToken);
                }

                if (success)
                {
                    _preferredProvider = candidate.Mirror.Provider;
                    LogMessage($"{release.FileName} {release.Identity} downloaded and verified from {candidate.ProviderName}");
                    return true;
                }

                // Removes a partial or mismatched file before the next mirror, so a failed attempt
                // is never left behind as if it were valid.
                try { File.Delete(destinationPath); }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// TryDownloadReleaseAsync deletes the destination after a failed download but keeps it
        /// after a hash mismatch. The caller relies on this: a file that still exists after a
        /// failure means the mirror served wrong content and is worth one retry past the cache.
        /// </summary>
        private async Task<bool> TryDownloadReleaseAsync(
            DownloadRequestCandidate candidate,
            string destinationPath,
            string expectedMd5,
            Action<long, long?>? onProgress,
            CancellationToken cancellationToken = default)
        {
            // Clears any earlier attempt so only this mirror's bytes are hashed.
            try { File.Delete(destinationPath); }
            catch { }

            LogMessage($"Downloading launcher release from {candidate.ProviderName}: {candidate.Uri}");
            if (!await DownloadFileSimpleAsync(candidate, destinationPath, onProgress, cancellationToken))
            {
                try { File.Delete(destinationPath); }
                catch { }
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The hash is compared case-insensitively, so the metadata may use lowercase or
            // uppercase hex.
            string actualHash = SetupSelfUpdateService.ComputeMd5(destinationPath);
            if (string.Equals(actualHash, expectedMd5, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            LogMessage(
                $"MD5 mismatch for the launcher release from {candidate.ProviderName}. Expected: {expectedMd5}, Actual: {actualHash}",
                true);
            return false;
        }

        /// <summary>
        /// Downloads one candidate to a file and returns false for any failure except cancellation
        /// by the service or the caller, which is rethrown. A false result records the exception in
        /// _lastDownloadFailure for the connection diagnosis.
        /// </summary>
        private async Task<bool> DownloadFileSimpleAsync(
            DownloadRequestCandidate candidate,
            string destinationPath,
            Action<long, long?>? onProgress = null,
            CancellationToken cancellationToken = default)
        {
            long? expectedLength = null;

            try
            {
                // The HttpClient is created per download and disposed at the end of this method.
                using var httpClient = NetworkService.CreateConfiguredHttpClient("LauncherUpdate_MD5Check");

                // A whole-file download legitimately takes minutes. Keep an overall cancellation
                // path while using inactivity, not wall-clock time, as the stall limit.
                httpClient.Timeout = Timeout.InfiniteTimeSpan;

                // The header wait is limited to 30 s and is linked to the service token and the
                // caller's token, so disposing the service or cancelling the caller also cancels it.
                using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, cancellationToken);
                // The header deadline has its own token source, so its thirty-second cancellation
                // does not affect reading the body. The body uses downloadCts together with the
                // per-read inactivity limit.
                using var headersCts = CancellationTokenSource.CreateLinkedTokenSource(downloadCts.Token);
                headersCts.CancelAfter(ResponseHeadersTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, candidate.Uri);
                // Asks for an uncompressed body, so Content-Length and the MD5 describe the file's
                // own bytes.
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");

                using HttpResponseMessage response = await httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, headersCts.Token);

                // Rejects a wrong status, a redirect to a host outside the mirror, and HTML error
                // pages. Throwing here routes the rejection through the logging catch below.
                if (!IsValidMirrorResponse(candidate, response, HttpStatusCode.OK))
                {
                    throw new InvalidDataException(
                        $"Invalid response from {candidate.ProviderName}: {response.StatusCode}.");
                }

                expectedLength = response.Content.Headers.ContentLength;
                // A length of zero or less is rejected. A missing Content-Length is null, does not
                // match this pattern, and is allowed; the length check in WriteDownloadToFileAsync
                // then only requires a non-empty file.
                if (expectedLength is <= 0)
                {
                    throw new InvalidDataException("Empty download response.");
                }

                await using Stream contentStream =
                    await response.Content.ReadAsStreamAsync(downloadCts.Token);
                await WriteDownloadToFileAsync(
                    contentStream,
                    destinationPath,
                    expectedLength,
                    DownloadInactivityTimeout,
                    downloadCts.Token,
                    onProgress == null ? null : written => onProgress(written, expectedLength));
                return true;
            }
            catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested || cancellationToken.IsCancellationRequested)
            {
                // Cancellation by the service or the caller propagates instead of counting as a
                // mirror failure. A header timeout does not match this filter and is handled as an
                // ordinary failure in the catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including the header timeout and an incomplete body, marks
                // this mirror as failed so the caller can try the next one.
                _lastDownloadFailure = ex;
                LogMessage($"Download failed on {candidate.ProviderName}: {ex.Message}", true);
                return false;
            }
        }

        /// <summary>
        /// Writes the response into a file and insists on the exact announced length.
        /// A peer may close a declared transfer cleanly after a partial body, so "the stream ended"
        /// cannot be accepted as "the download completed" (Incomplete Transfer, CWE-404).
        /// </summary>
        internal static async Task<long> WriteDownloadToFileAsync(
            Stream contentStream,
            string destinationPath,
            long? expectedLength,
            TimeSpan inactivityTimeout,
            CancellationToken cancellationToken,
            Action<long>? onBytesWritten = null)
        {
            long bytesWritten = 0;
            // FileMode.Create truncates any existing file, and FileShare.None keeps other readers
            // out until the write is complete.
            await using (var fileStream = new FileStream(
                destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 8192, useAsync: true))
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                // Each read waits at most the inactivity timeout. A read returning 0 is the normal
                // end of the stream.
                while ((bytesRead = await ReadWithInactivityTimeoutAsync(
                    contentStream, buffer, inactivityTimeout, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    bytesWritten += bytesRead;
                    onBytesWritten?.Invoke(bytesWritten);
                }

                await fileStream.FlushAsync(cancellationToken);
            }

            // Cross-check the counter against the file system and against the announced
            // Content-Length when one exists.
            long diskLength = new FileInfo(destinationPath).Length;
            // Example: Content-Length 1000 and a stream that ends after 600 bytes throws here. An
            // empty body throws even without a length, and so does a file on disk whose size
            // differs from the counted bytes.
            if (bytesWritten <= 0
                || diskLength != bytesWritten
                || (expectedLength.HasValue && bytesWritten != expectedLength.Value))
            {
                throw new EndOfStreamException(
                    $"Incomplete download response. Expected {expectedLength?.ToString() ?? "unknown"} bytes, received {bytesWritten}, file has {diskLength}.");
            }

            return bytesWritten;
        }

        /// <summary>
        /// Example: with a base order of A, B, C and B as the preferred provider, the result is B,
        /// A, C. OrderBy is stable, so the other mirrors keep their relative order.
        /// </summary>
        private IReadOnlyList<DownloadRequestCandidate> GetOrderedCandidates(string relativePath, string version)
        {
            IReadOnlyList<DownloadRequestCandidate> baseOrder = DownloadMirrorCatalog.BuildCandidates(
                _contentRoot,
                relativePath,
                version);

            if (_preferredProvider == null)
            {
                return baseOrder;
            }

            return baseOrder
                .OrderBy(candidate => candidate.Mirror.Provider == _preferredProvider.Value ? 0 : 1)
                .ToArray();
        }

        /// <summary>
        /// Tries each candidate in turn. A non-200 status, a redirect off the mirror, an HTML page,
        /// a blank body or any exception moves on to the next one. The first usable text is
        /// returned and its provider becomes preferred. When every mirror fails, the exception
        /// thrown carries the last failure as its inner exception, or none when there were no
        /// candidates.
        /// </summary>
        private async Task<string?> DownloadTextFromMirrorsAsync(string relativePath, string version, string context)
        {
            Exception? lastException = null;
            IReadOnlyList<DownloadRequestCandidate> candidates = GetOrderedCandidates(relativePath, version);

            for (int index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                try
                {
                    Console.WriteLine($"[LAUNCHER_UPDATE] Metadata from {candidate.ProviderName}: {candidate.Uri}");
                    LogMessage($"Metadata from {candidate.ProviderName}: {candidate.Uri}");

                    using var httpClient = NetworkService.CreateConfiguredHttpClient(context);
                    // Each mirror gets ten seconds for the request, so one unresponsive mirror
                    // cannot hold up the fallback.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    using var request = new HttpRequestMessage(HttpMethod.Get, candidate.Uri);
                    using HttpResponseMessage response = await PatchUrlService.SendMetadataRequestAsync(
                        httpClient,
                        request,
                        anotherMirrorLeft: index < candidates.Count - 1,
                        CancellationToken.None);

                    if (!IsValidMirrorResponse(candidate, response, HttpStatusCode.OK))
                    {
                        throw new InvalidDataException(
                            $"Invalid metadata response from {candidate.ProviderName}: {response.StatusCode}.");
                    }

                    // Reading the body gets its own 30-second ceiling.
                    using var bodyCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    byte[] bodyBytes = await PatchUrlService.ReadMetadataBodyAsync(
                        response, index < candidates.Count - 1, bodyCts.Token);
                    string content = PatchUrlService.DecodeMetadataText(response, bodyBytes);

                    // A mirror can answer 200 with an HTML page but no HTML content type. The text
                    // check catches what IsValidMirrorResponse lets through.
                    if (string.IsNullOrWhiteSpace(content) || LooksLikeHtml(content))
                    {
                        throw new InvalidDataException($"Invalid metadata content from {candidate.ProviderName}.");
                    }

                    // Metadata success also sets the preferred provider, so the following file
                    // download from this instance starts at the same mirror.
                    _preferredProvider = candidate.Mirror.Provider;
                    return content;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    LogMessage($"{candidate.ProviderName} failed for {relativePath}: {ex.Message}", true);
                }
            }

            // Callers either catch this exception or let it end their whole operation, as in
            // GetReleaseAsync and GetChecksumsAsync.
            throw new HttpRequestException($"All launcher mirrors failed for {relativePath}.", lastException);
        }

        /// <summary>
        /// A response is accepted only with the exact expected status, a final URI that belongs to
        /// the selected mirror, and a content type that is not text/html. A missing content type is
        /// accepted.
        /// </summary>
        private static bool IsValidMirrorResponse(
            DownloadRequestCandidate candidate,
            HttpResponseMessage response,
            HttpStatusCode expectedStatus)
        {
            // A redirected response is judged by its final status, so a redirect that ends in an
            // error page fails here.
            if (response == null || response.StatusCode != expectedStatus)
            {
                return false;
            }

            // CDN redirects are acceptable only when the final host belongs to the selected mirror.
            if (!DownloadMirrorCatalog.IsExpectedResponseUri(candidate.Mirror, candidate.Uri, response.RequestMessage?.RequestUri))
            {
                return false;
            }

            string? contentType = response.Content.Headers.ContentType?.MediaType;
            // Example: "application/octet-stream" or no content type passes. "text/html", in any
            // letter case, fails.
            return string.IsNullOrWhiteSpace(contentType)
                || !contentType.Equals("text/html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Leading whitespace is skipped and the match ignores case, so "  &lt;HTML&gt;" counts as
        /// HTML. Only these four opening tags are recognised.
        /// </summary>
        private static bool LooksLikeHtml(string content)
        {
            string trimmed = (content ?? string.Empty).TrimStart();
            return trimmed.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("<body", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A connection failure first asks the transport classifier for a local-block description.
        /// Every other case is mapped to a resource name by exception type, where the first
        /// matching arm wins, and the resource text is returned, or an empty string when the
        /// resource is missing.
        /// </summary>
        internal static string GetLauncherUpdateUserMessage(Exception exception)
        {
            if (exception is LauncherUpdaterDownloadException downloadFailure
                && downloadFailure.FailureKind == LauncherUpdaterDownloadFailure.Connection)
            {
                // A local block (VPN, firewall, filtering proxy) gets its own description instead of
                // the generic unreachable-mirror sentence.
                string? localBlock = TransportFailureClassifier.DescribeLocalBlock(exception);
                if (localBlock != null)
                {
                    return localBlock;
                }
            }

            // Example: a LauncherUpdaterDownloadException of kind Connection with no local block
            // gets the connection message. A TaskCanceledException gets the timeout message. An
            // IOException whose low error code is 112 gets the disk-space message.
            string resourceName = exception switch
            {
                LauncherUpdaterDownloadException { FailureKind: LauncherUpdaterDownloadFailure.MetadataIncomplete } => "LauncherUpdateMetadataIncompleteUserMessage",
                LauncherUpdaterDownloadException { FailureKind: LauncherUpdaterDownloadFailure.Verification } => "LauncherUpdateVerificationFailedUserMessage",
                LauncherUpdaterDownloadException { FailureKind: LauncherUpdaterDownloadFailure.SignatureRejected } => "LauncherUpdateSignatureRejectedUserMessage",
                LauncherUpdaterDownloadException { FailureKind: LauncherUpdaterDownloadFailure.Connection } => "LauncherUpdateConnectionFailedUserMessage",
                UnauthorizedAccessException or SecurityException => "LauncherUpdateAccessDeniedUserMessage",
                Win32Exception { NativeErrorCode: 5 or 740 } => "LauncherUpdateAccessDeniedUserMessage",
                TimeoutException or TaskCanceledException => "LauncherUpdateTimeoutUserMessage",
                IOException ioException when IsDiskFull(ioException) => "LauncherUpdateDiskSpaceUserMessage",
                _ => "LauncherUpdateUnknownUserMessage"
            };

            return Resources.ResourceManager.GetString(resourceName, Resources.Culture) ?? string.Empty;
        }

        /// <summary>
        /// Offered for exactly the exceptions that map to the access-denied message above, so the
        /// button appears only together with that message.
        /// </summary>
        private static bool ShouldOfferRunAsAdministrator(Exception exception)
        {
            return exception is UnauthorizedAccessException
                       or SecurityException
                   || exception is Win32Exception { NativeErrorCode: 5 or 740 };
        }

        /// <summary>
        /// Compares the low 16 bits of the HResult with the two disk-full error codes.
        /// </summary>
        private static bool IsDiskFull(IOException exception)
        {
            // Example: an HResult of 0x80070070 masks to 0x70, which is 112, so the exception
            // counts as a full disk.
            int errorCode = exception.HResult & 0xFFFF;
            const int ERROR_HANDLE_DISK_FULL = 39;
            const int ERROR_DISK_FULL = 112;
            return errorCode == ERROR_HANDLE_DISK_FULL || errorCode == ERROR_DISK_FULL;
        }

        /// <summary>
        /// Returns false for a missing file or any read error, not only for a mismatch. Hashes are
        /// compared without regard to case.
        /// </summary>
        public bool VerifyMd5(string filePath, string expectedMd5)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    LogMessage($"File not found for MD5 verification: {filePath}", true);
                    return false;
                }

                string actualMd5 = CalculateMD5(filePath);
                bool isValid = string.Equals(actualMd5, expectedMd5, StringComparison.OrdinalIgnoreCase);

                if (!isValid)
                {
                    LogMessage($"MD5 verification failed. Expected: {expectedMd5}, Actual: {actualMd5}", true);
                }

                return isValid;
            }
            catch (Exception ex)
            {
                LogMessage($"Error during MD5 verification: {ex.Message}", true);
                return false;
            }
        }

        private string CalculateMD5(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            byte[] hash = md5.ComputeHash(stream);
            // Produces 32 uppercase hex digits with no separators, which is the form that appears
            // in the mismatch log lines.
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }

        /// <summary>
        /// Starts the deletion of the updater without waiting for it. It polls every two seconds
        /// for up to two minutes. It does nothing outside Windows and in a folder the launcher does
        /// not manage.
        /// </summary>
        public static void StartUpdaterRemovalInBackground()
        {
            string baseDirectory = LauncherLogStorage.BaseDirectory;

            // Windows only, and never in a folder the launcher does not manage.
            if (!OperatingSystem.IsWindows()
                || LauncherRunContextService.IsBootstrapRole(baseDirectory))
            {
                return;
            }

            _ = Task.Run(() => TryRemoveUpdaterAsync(
                baseDirectory, IsUpdaterRunning, UpdaterRemovalWindow, TimeSpan.FromSeconds(2)));
        }

        // How long the background removal keeps retrying.
        private static readonly TimeSpan UpdaterRemovalWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Returns true only when this call deleted the file. If the file is already gone, or
        /// disappears by other means, the loop ends and returns false. Each round, deletion is
        /// attempted only while no updater process runs and the update semaphore is free. When the
        /// window has elapsed, the method gives up.
        /// </summary>
        internal static async Task<bool> TryRemoveUpdaterAsync(
            string baseDirectory, Func<bool> isUpdaterRunning, TimeSpan window, TimeSpan pollInterval)
        {
            string updaterPath = Path.Combine(baseDirectory, UpdaterFileName);
            var clock = Stopwatch.StartNew();
            // The update semaphore keeps the removal from running while an update is in progress.
            while (File.Exists(updaterPath))
            {
                bool removed = false;
                // WaitAsync(0) takes the semaphore only if it is free at once, so a running update
                // makes this round skip instead of block.
                if (!isUpdaterRunning() && await _updateSemaphore.WaitAsync(0).ConfigureAwait(false))
                {
                    try
                    {
                        File.Delete(updaterPath);
                        Console.WriteLine("[STARTUP_CLEANUP] Removed LauncherUpdater.exe; the next update downloads it again.");
                        removed = true;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Console.WriteLine($"[STARTUP_CLEANUP] LauncherUpdater.exe not removed yet: {ex.Message}");
                    }
                    finally
                    {
                        _updateSemaphore.Release();
                    }
                }

                // The window is checked after an attempt, so at least one attempt is made even
                // with a zero window.
                if (removed) return true;
                if (clock.Elapsed >= window) return false;
                await Task.Delay(pollInterval).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Looks up processes by the updater's name without extension. The handles are disposed at
        /// once; only the count is used.
        /// </summary>
        private static bool IsUpdaterRunning()
        {
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UpdaterFileName));
            foreach (Process process in processes)
            {
                process.Dispose();
            }

            return processes.Length > 0;
        }

        /// <summary>
        /// Leftovers from earlier update runs that CleanupOnStartup deletes from the base directory
        /// when they are neither locked nor the running executable.
        /// </summary>
        internal static readonly string[] StartupCleanupFileNames =
        {
            "update_launcher.ps1",
            "DraviLix.exe.tmp",
            "DraviLix.exe.new",
            "LauncherUpdater.exe.tmp",
            "Launcher.exe.tmp",
            "delete_updater.bat",
            "Launcher.exe.replacing",
            "update_success.marker"
        };

        /// <summary>
        /// Serialises concurrent CleanupOnStartup calls so two callers never delete the same files
        /// at once.
        /// </summary>
        private static readonly object _cleanupLock = new();

        public static void CleanupOnStartup()
        {
            CleanupOnStartup(LauncherLogStorage.BaseDirectory, Environment.ProcessPath);
        }

        /// <summary>
        /// Deletes each listed leftover that exists, is not the running executable and is not
        /// locked. It then handles the launcher backup and returns how many files were removed. A
        /// folder the launcher does not manage is left untouched and 0 is returned. A failure on
        /// one file does not stop the others.
        /// </summary>
        internal static int CleanupOnStartup(string baseDirectory, string? processPath)
        {
            lock (_cleanupLock)
            {
                int cleanedCount = 0;

                try
                {
                    if (LauncherRunContextService.IsBootstrapRole(baseDirectory))
                    {
                        Console.WriteLine("[STARTUP_CLEANUP] Skipped: the launcher runs from a folder it does not manage.");
                        return 0;
                    }

                    foreach (string fileName in StartupCleanupFileNames)
                    {
                        string filePath = Path.Combine(baseDirectory, fileName);
                        // Skipping the process path protects the running executable when the
                        // launcher was started from one of these names, such as a temporary copy.
                        if (File.Exists(filePath) && !IsProcessPath(filePath, processPath))
                        {
                            try
                            {
                                if (!IsFileLocked(filePath))
                                {
                                    File.Delete(filePath);
                                    cleanedCount++;
                                    Console.WriteLine($"[STARTUP_CLEANUP] Removed old update file: {Path.GetFileName(filePath)}");
                                }
                                else
                                {
                                    Console.WriteLine($"[STARTUP_CLEANUP] Skipping locked file: {Path.GetFileName(filePath)}");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[STARTUP_CLEANUP] Could not remove {Path.GetFileName(filePath)}: {ex.Message}");
                            }
                        }
                    }

                    // The backup follows its own rule, based on age instead of presence.
                    ProcessFailedUpdateBackups(baseDirectory, processPath, ref cleanedCount);

                    if (cleanedCount > 0)
                    {
                        Console.WriteLine($"[STARTUP_CLEANUP] Minimal cleanup completed. Removed {cleanedCount} old files.");
                    }
                    else
                    {
                        Console.WriteLine($"[STARTUP_CLEANUP] No old files found to clean up.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[STARTUP_CLEANUP] Startup cleanup failed: {ex.Message}");
                }

                return cleanedCount;
            }
        }

        /// <summary>
        /// Compares full paths, ignoring case on Windows. A missing process path never matches. A
        /// path that cannot be resolved counts as a match, so the file is left alone.
        /// </summary>
        private static bool IsProcessPath(string path, string? processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath))
                return false;

            try
            {
                return string.Equals(
                    Path.GetFullPath(path),
                    Path.GetFullPath(processPath),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // A path that cannot be resolved is treated as the process path, so it is left alone.
                return true;
            }
        }

        /// <summary>
        /// Example: a backup created 50 hours ago is past the 48-hour retention and is deleted if
        /// unlocked. One created 10 hours ago is kept. The backup is also kept while it is the
        /// running executable.
        /// </summary>
        private static void ProcessFailedUpdateBackups(string baseDirectory, string? processPath, ref int cleanedCount)
        {
            string launcherBackupPath = Path.Combine(baseDirectory, LauncherUpdaterBackupFileName);

            try
            {
                if (!File.Exists(launcherBackupPath) || IsProcessPath(launcherBackupPath, processPath))
                {
                    return;
                }

                FileInfo backupInfo = new FileInfo(launcherBackupPath);
                // Uses local time on both sides. CreationTime is reported in local time, so the
                // difference is a plain elapsed duration.
                if (DateTime.Now - backupInfo.CreationTime > LauncherUpdaterBackupRetention)
                {
                    if (!IsFileLocked(launcherBackupPath))
                    {
                        File.Delete(launcherBackupPath);
                        cleanedCount++;
                        Console.WriteLine($"[STARTUP_CLEANUP] Removed old backup: {Path.GetFileName(launcherBackupPath)} (failed update, 48h expired)");
                    }
                    else
                    {
                        Console.WriteLine($"[STARTUP_CLEANUP] Skipping locked backup: {Path.GetFileName(launcherBackupPath)}");
                    }
                }
                else
                {
                    Console.WriteLine($"[STARTUP_CLEANUP] Keeping recent backup: {Path.GetFileName(launcherBackupPath)} (for failed update recovery)");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[STARTUP_CLEANUP] Could not process backup {Path.GetFileName(launcherBackupPath)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries to open the file for exclusive reading. Any failure, not only an IOException,
        /// counts as locked so the file is kept.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch
            {
                return true;
            }
        }

        // Bounded by the gap between chunks, not by the whole transfer.
        internal static async Task<int> ReadWithInactivityTimeoutAsync(
            Stream stream,
            byte[] buffer,
            TimeSpan inactivityTimeout,
            CancellationToken cancellationToken)
        {
            // A fresh timer starts for every read. A slow but steady transfer never times out,
            // while ninety seconds without data does.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readCts.CancelAfter(inactivityTimeout);
            try
            {
                return await stream
                    .ReadAsync(buffer.AsMemory(0, buffer.Length), readCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the inactivity timer from caller cancellation. A caller's
                // cancellation propagates unchanged; only the timer becomes a TimeoutException.
                throw new TimeoutException(
                    $"No download bytes were received for {inactivityTimeout.TotalSeconds:0} seconds.", ex);
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from file name to expected MD5 from the channel's
        /// metadata. The launcher hash is filed under the filename key, or a default name when that
        /// key is missing or blank. The updater hash is filed under updater_filename, or the
        /// updater's default name. Returns null when neither hash is present or when anything
        /// fails, including all mirrors failing.
        /// </summary>
        private async Task<Dictionary<string, string>?> GetChecksumsAsync()
        {
            try
            {
                // A millisecond timestamp is the cache-busting value, so every read gets a request
                // a cache has not seen.
                string version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

                // Each branch reads its own channel's metadata document.
                if (_useBetaChannel)
                {
                    var betaData = ParseKeyValueContent(await DownloadTextFromMirrorsAsync("beta_info.txt", version, "LauncherUpdate_FallbackCheck"));
                    var checksums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    if (betaData.TryGetValue("md5", out string? betaMd5))
                    {
                        // Without a filename entry the launcher checksum is filed under
                        // DraviLix.exe.
                        string betaTargetFileName = betaData.TryGetValue("filename", out string? betaFileName) && !string.IsNullOrWhiteSpace(betaFileName) ? betaFileName : "DraviLix.exe";
                        checksums[betaTargetFileName] = betaMd5;
                        LogMessage($"Parsed checksum: file='{betaTargetFileName}', md5='{betaMd5}'");
                    }

                    if (betaData.TryGetValue("updater_md5", out string? betaUpdaterMd5))
                    {
                        // When updater_filename names a different file, no entry exists under the
                        // updater's default name. The updater paths then behave as if no checksum
                        // had been published.
                        string updaterTargetFileName = betaData.TryGetValue("updater_filename", out string? updaterFileName) && !string.IsNullOrWhiteSpace(updaterFileName) ? updaterFileName : UpdaterFileName;
                        checksums[updaterTargetFileName] = betaUpdaterMd5;
                        LogMessage($"Parsed updater checksum: file='{updaterTargetFileName}', md5='{betaUpdaterMd5}'");
                    }

                    // An empty map becomes null, so callers only need one test to see that no
                    // checksum is available.
                    return checksums.Count > 0 ? checksums : null;
                }
                else
                {
                    var stableData = ParseKeyValueContent(await DownloadTextFromMirrorsAsync("launcher_info.txt", version, "LauncherUpdate_FallbackCheck"));
                    var checksums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    if (stableData.TryGetValue("md5", out string? stableMd5))
                    {
                        string stableTargetFileName = stableData.TryGetValue("filename", out string? stableFileName) && !string.IsNullOrWhiteSpace(stableFileName) ? stableFileName : "DraviLix.exe";
                        checksums[stableTargetFileName] = stableMd5;
                        LogMessage($"Parsed checksum: file='{stableTargetFileName}', md5='{stableMd5}'");
                    }

                    if (stableData.TryGetValue("updater_md5", out string? stableUpdaterMd5))
                    {
                        string updaterTargetFileName = stableData.TryGetValue("updater_filename", out string? updaterFileName) && !string.IsNullOrWhiteSpace(updaterFileName) ? updaterFileName : UpdaterFileName;
                        checksums[updaterTargetFileName] = stableUpdaterMd5;
                        LogMessage($"Parsed updater checksum: file='{updaterTargetFileName}', md5='{stableUpdaterMd5}'");
                    }

                    return checksums.Count > 0 ? checksums : null;
                }
            }
            catch
            {
                // Any failure, including the exception thrown when every mirror fails, becomes
                // null. The callers treat that as missing checksums.
                return null;
            }
        }

        /// <summary>
        /// Called at the start of PerformUpdateAsync, after the semaphore wait.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LauncherUpdateService));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;

        /// <summary>
        /// Cancels the token that running downloads are linked to, then disposes it. Errors are
        /// logged and the instance is still marked disposed, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                try
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                }
                catch (Exception ex)
                {
                    LogMessage($"Error during dispose: {ex.Message}", true);
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// The instance version supplies the launcher base directory and the real client.exe
        /// reader. The static overload takes both as arguments.
        /// </summary>
        private bool DetermineUseBetaChannel()
        {
            return DetermineUseBetaChannel(_baseDirectory, GetClientVersionCandidates);
        }

        /// <summary>
        /// Beta applies only in a runtime game directory where a client executable's file or
        /// product version normalises to 10.1.0.0. Any error falls through to stable. A null
        /// provider yields no versions and therefore stable.
        /// </summary>
        internal static bool DetermineUseBetaChannel(
            string baseDirectory,
            Func<string, IEnumerable<string>>? clientVersionProvider)
        {
            try
            {
                // A blank base directory falls back to the application base directory.
                string exeDir = string.IsNullOrWhiteSpace(baseDirectory)
                    ? AppDomain.CurrentDomain.BaseDirectory
                    : baseDirectory;

                // Running from anywhere but a runtime game directory means beta never applies.
                if (!LauncherRunContextService.Detect(exeDir).IsRuntimeGameDirectory)
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] Beta channel OFF (launcher is not running from a runtime game directory)");
                    return false;
                }

                // The first matching version wins. Later candidates and later files are not read.
                foreach (string candidate in clientVersionProvider?.Invoke(exeDir) ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(candidate)
                        && IsBetaClientVersionCandidate(candidate, out string normalizedVersion))
                    {
                        Console.WriteLine("[LAUNCHER_UPDATE] Beta channel ON (client.exe version detected: " + normalizedVersion + ")");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LAUNCHER_UPDATE] DetermineUseBetaChannel error: " + ex.Message);
            }

            // Reached when no candidate matched and also after an exception, so both cases report
            // the channel as off.
            Console.WriteLine("[LAUNCHER_UPDATE] Beta channel OFF (client.exe version != 10.1.0.0 or client.exe not found)");
            return false;
        }

        /// <summary>
        /// Yields the file version and then the product version of each client executable that
        /// exists. On a case-insensitive file system both names can find the same file and yield
        /// the same values twice. That does no harm because the caller stops at the first match.
        /// </summary>
        internal static IEnumerable<string> GetClientVersionCandidates(string baseDirectory)
        {
            string[] names = { "client.exe", "Client.exe" };
            foreach (string name in names)
            {
                string path = Path.Combine(baseDirectory, name);
                if (!File.Exists(path))
                {
                    continue;
                }

                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
                {
                    yield return versionInfo.FileVersion;
                }

                if (!string.IsNullOrWhiteSpace(versionInfo.ProductVersion))
                {
                    yield return versionInfo.ProductVersion;
                }
            }
        }

        internal static bool IsBetaClientVersionCandidate(string candidate, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            normalized = Regex.Replace(candidate, @"[^0-9]+", ".").Trim('.');
            normalized = Regex.Replace(normalized, @"\.+", ".");
            if (Version.TryParse(normalized, out Version? version))
            {
                // All four parts must be present, so "10.1.0" with Revision -1 is rejected.
                return version.Major == 10 && version.Minor == 1 && version.Build == 0 && version.Revision == 0;
            }

            // Reached when the normalised text does not parse as a Version. An exact string match
            // is still accepted here.
            return string.Equals(normalized, "10.1.0.0", StringComparison.Ordinal);
        }

        /// <summary>
        /// Parses key=value lines into a map whose keys are case-insensitive. Blank lines, lines
        /// starting with # or ;, lines without '=' and lines starting with '=' are skipped. Null or
        /// blank content gives an empty map, which callers read as missing keys.
        /// </summary>
        private static Dictionary<string, string> ParseKeyValueContent(string? content)
        {
            var parsedData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(content))
                return parsedData;

            // Splitting on '\n' alone works for CRLF text too, because Trim removes the trailing
            // '\r'.
            string[] lines = content.Split('\n');

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();

                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#") || trimmedLine.StartsWith(";"))
                    continue;

                int separatorIndex = trimmedLine.IndexOf('=');
                // Only the first '=' separates key and value, so "url = a=b" yields key "url" and
                // value "a=b".
                if (separatorIndex <= 0)
                    continue;

                string key = trimmedLine.Substring(0, separatorIndex).Trim();
                string value = trimmedLine.Substring(separatorIndex + 1).Trim();

                if (string.IsNullOrEmpty(key))
                    continue;

                // A key that appears again overwrites the earlier value, so the last occurrence
                // wins.
                parsedData[key.ToLowerInvariant()] = value;
            }

            return parsedData;
        }
    }
}
