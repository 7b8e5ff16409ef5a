using System.Runtime.InteropServices;

namespace SoltaLor.Services;

#pragma warning disable CA1416 // platform guarded through operating-system checks

public static class WindowsAppIdentityService
{
    public const string AppUserModelId = "ZalsaZa.ChroniclesOfArcadia.Launcher";

    /// <summary>
    /// Taskbar identity for a launcher that does not run from the game's runtime
    /// directory. Keep this exact value stable: Windows attaches the pinned shortcut
    /// and the taskbar group to it.
    /// </summary>
    public const string InstallAppUserModelId =
        "ZalsaZa.ChroniclesOfArcadia.LauncherInstall";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Gives a launcher that installs the game its own Windows taskbar identity.
    ///
    /// A launcher running from the game's runtime directory is left untouched and
    /// keeps the default executable-based identity.
    /// </summary>
    public static void ApplyToCurrentProcess()
    {
        // On other systems the API is absent, so nothing is done and nothing is logged.
        if (!OperatingSystem.IsWindows())
            return;

        // Any failure while detecting the run context leaves the default identity.
        bool useOwnIdentity;
        try
        {
            // Only a known context outside the game's runtime directory gets the install identity;
            // a null context keeps the default.
            useOwnIdentity = UsesInstallIdentity(LauncherRunContextService.DetectCurrent());
        }
        catch (Exception runContextFailure)
        {
            Console.WriteLine("[APP_ICON] Could not tell whether the launcher installs the game: " +
                $"{runContextFailure.Message}");
            useOwnIdentity = false;
        }

        if (!useOwnIdentity)
        {
            Console.WriteLine(
                "[APP_ICON] Using the default executable-based taskbar identity " +
                $"(ProcessPath={Environment.ProcessPath}).");
            return;
        }

        try
        {
            // The returned HRESULT is only logged; a failure code leaves the process on its
            // default identity without raising an error.
            var result = SetCurrentProcessExplicitAppUserModelID(InstallAppUserModelId);
            Console.WriteLine(
                $"[APP_ICON] Using the installation taskbar identity '{InstallAppUserModelId}' " +
                $"(HRESULT=0x{result:X8}, ProcessPath={Environment.ProcessPath}).");
        }
        catch (EntryPointNotFoundException missingApi)
        {
            Console.WriteLine("[APP_ICON] The installation taskbar identity is not available: " +
                missingApi.Message);
        }
        catch (DllNotFoundException missingShell)
        {
            Console.WriteLine("[APP_ICON] The installation taskbar identity is not available: " +
                missingShell.Message);
        }
    }

    /// <summary>
    /// Null, meaning the context is unknown, counts as not installing, which keeps the default
    /// identity.
    /// </summary>
    internal static bool UsesInstallIdentity(LauncherRunContext? runContext)
    {
        return runContext is not null && !runContext.IsRuntimeGameDirectory;
    }
}
