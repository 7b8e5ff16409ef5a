/*
 * Desktop entry point that handles special command-line modes before starting the Avalonia UI. An
 * install-folder access request exits with its own code, and a cached newer setup or an
 * administrator relaunch ends this run early. Uninstall runs skip self-update, temp cleanup and
 * elevation.
 */
using System;
using Avalonia;

namespace SoltaLor.Desktop;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (Services.InstallFolderAccessService.TryRunFromCommandLine(args, out int accessExitCode))
        {
            Environment.Exit(accessExitCode);
            return;
        }

        bool isUninstallCommandLine = Services.GameUninstallService.IsUninstallCommandLine(args);
        // When this returns true, Main returns without building the UI.
        if (!isUninstallCommandLine && Services.SetupSelfUpdateService.TryStartCachedNewerSetup(args))
            return;

        if (!isUninstallCommandLine)
        {
            Services.SetupSelfUpdateService.OnSetupRunStarting();
            Services.LauncherTempCleanupService.StartInBackground();
        }

        Services.WindowsAppIdentityService.ApplyToCurrentProcess();
        if (!isUninstallCommandLine && Services.RunAsAdministratorService.TryRelaunchAsAdministratorIfEnabled(args))
            return;
            
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var provider = Projektanker.Icons.Avalonia.IconProvider.Current;
        provider.Register<Projektanker.Icons.Avalonia.FontAwesome.FontAwesomeIconProvider>();

        // Makes code-page encodings beyond the built-in Unicode ones available through
        // Encoding.GetEncoding on .NET.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
