using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IniParser;
using IniParser.Model;

namespace SoltaLor.Services
{
    public static class RunAsAdministratorService
    {
        private const string RunAsAdministratorIniKey = "RunAsAdministrator";

        public static bool TryRelaunchAsAdministratorIfEnabled(string[] args)
        {
            // Elevation via the runas verb exists only on Windows.
            if (!OperatingSystem.IsWindows()) return false;

            // Best-effort cleanup of legacy scheduled tasks a previous install may have left behind.
            // Fire-and-forget so it never blocks startup.
            Task.Run(ElevatedScheduledTaskService.TryDeleteLegacyTasksOnce);

            if (!IsRunAsAdministratorEnabledInSettings()) return false;
            // An already elevated process must not relaunch, or it would loop forever.
            if (IsCurrentProcessElevated()) return false;

            var exePath = Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath is null.");
            // Only a real start counts as a handoff; Cancelled or Failed lets the current process
            // carry on unelevated.
            var handedOff = TryStartElevated(exePath, args) == RelaunchResult.Started;
            // The pending install handoff is acknowledged only when this process is about to give
            // way to the elevated one.
            if (handedOff)
                AcknowledgePendingInstallHandoff();
            return handedOff;
        }

        /// <summary>
        /// Single immediate attempt to relaunch this exact launcher process elevated.
        /// Unlike TryRelaunchAsAdministratorIfEnabled, this does not consult the INI setting.
        /// Intended for one-shot failure paths (e.g. a directory write that failed for lack of
        /// rights); the caller is responsible for ensuring at most one attempt per failure event
        /// to avoid an infinite elevation loop.
        /// </summary>
        /// <returns>
        /// Started only when the elevated process was actually started (caller can exit).
        /// Cancelled if the user declined the UAC prompt, Failed if the launch failed.
        /// Unsupported when relaunch isn't applicable on this platform (e.g. Linux).
        /// </returns>
        public static RelaunchResult TryRelaunchAsAdministratorOnce(string[]? args = null)
        {
            return TryRelaunchAsAdministratorOnce(args, out _);
        }

        public static RelaunchResult TryRelaunchAsAdministratorOnce(string[]? args, out Exception? exception)
        {
            exception = null;
            // Unsupported is kept apart from Failed so callers can tell "not applicable" from an
            // error.
            if (!OperatingSystem.IsWindows()) return RelaunchResult.Unsupported;
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                exception = new InvalidOperationException("Environment.ProcessPath is unavailable.");
                return RelaunchResult.Failed;
            }

            return TryStartElevated(exePath, args ?? Array.Empty<string>(), out exception);
        }

        private static RelaunchResult TryStartElevated(string exePath, string[] args)
        {
            return TryStartElevated(exePath, args, out _);
        }

        private static RelaunchResult TryStartElevated(string exePath, string[] args, out Exception? exception)
        {
            exception = null;
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = string.Join(" ", args.Select(QuoteArgument)),
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory
                };

                Process.Start(startInfo);
                return RelaunchResult.Started;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: the user declined the UAC elevation prompt.
                return RelaunchResult.Cancelled;
            }
            catch (Exception ex)
            {
                exception = ex;
                return RelaunchResult.Failed;
            }
        }

        public enum RelaunchResult
        {
            Started,
            Cancelled,
            Failed,
            Unsupported
        }

        private static bool IsRunAsAdministratorEnabledInSettings()
        {
            var iniPath = MelroTraIniService.GetMelroTraIniPath();
            var data = MelroTraIniService.ReadWithFallback(iniPath, autoFixMalformedHeaders: true);
            if (data is null || !data.Sections.ContainsSection("Launcher")) return false;

            var launcherSection = data["Launcher"];
            // Only the exact value "1" enables elevation; "true", " 1" or a missing key leave it
            // off.
            return launcherSection.ContainsKey(RunAsAdministratorIniKey) && launcherSection[RunAsAdministratorIniKey] == "1";
        }

        private static bool IsCurrentProcessElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void AcknowledgePendingInstallHandoff()
        {
            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            new GameInstallLocationService().TryAcknowledgePendingHandoffStartup(launcherDir);
        }

        private static string QuoteArgument(string arg)
        {
            // An empty argument has to become "" or it would vanish from the command line.
            if (arg.Length == 0) return "\"\"";
            // Arguments with no whitespace or quote pass through unchanged.
            if (!arg.Any(char.IsWhiteSpace) && !arg.Contains('"')) return arg;

            // Backslashes before a quote or at the end must be doubled so they don't escape the quote.
            var escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            // A trailing backslash such as C:\dir\ becomes C:\dir\\ so it does not escape the
            // closing quote.
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
