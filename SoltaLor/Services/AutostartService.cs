using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// Starts the launcher with Windows through the current user's Run key. The entry starts the
/// launcher with --autostart. Off Windows there is no such entry and every call does nothing.
/// </summary>
public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ChroniclesOfArcadia";
    private const string AutostartArgument = "--autostart";

    /// <summary>
    /// Writes or removes the entry for the running launcher; failures throw to the caller.
    /// </summary>
    public static void Apply(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        string launcherPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Environment.ProcessPath is null.");

        if (!enabled)
        {
            // Only this launcher's own entry is removed; another install's entry stays.
            RemoveIfPointsInto(Path.GetDirectoryName(launcherPath) ?? string.Empty);
            return;
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)
            ?? throw new IOException($@"The autostart entry could not be created: HKCU\{RunKeyPath}");
        key.SetValue(ValueName, $"\"{launcherPath}\" {AutostartArgument}", RegistryValueKind.String);
        Console.WriteLine("[Autostart] Entry written for " + launcherPath);
    }

    /// <summary>
    /// Removes the entry when its launcher lies in the given folder.
    /// </summary>
    public static void RemoveIfPointsInto(string installPath)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(installPath))
        {
            return;
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        if (key?.GetValue(ValueName) is not string command)
        {
            return;
        }

        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath)) + Path.DirectorySeparatorChar;
        string target = command.Trim().Trim('"');
        int quoteEnd = command.TrimStart().StartsWith('"') ? command.TrimStart().IndexOf('"', 1) : -1;
        if (quoteEnd > 0)
        {
            target = command.TrimStart()[1..quoteEnd];
        }

        if (target.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue(ValueName, false);
            Console.WriteLine("[Autostart] Entry removed for " + installPath);
        }
    }
}
