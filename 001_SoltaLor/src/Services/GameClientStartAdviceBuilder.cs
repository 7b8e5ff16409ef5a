using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SoltaLor.Services;

internal static class GameClientStartAdviceBuilder
{
    internal const string SystemRequirementsUrl = "https://game-site.example/download#system-requirements";
    internal const string LibrariesUrl = "https://game-site.example/download#manual-libraries";
    internal const string DownloadUrl = "https://game-site.example/download";

    /// <summary>
    /// Threshold in megabytes; 1535 MB free adds the low-memory hint, 1536 MB does not.
    /// </summary>
    internal const long LowAvailableMemoryMb = 1536;

    /// <summary>
    /// The text callback takes a resource key and an English fallback and returns the text to show;
    /// dependencies may be null when no report exists, which rules out the download and
    /// newer-Windows paths.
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

        // Any MissingComponent failure that is neither a damaged game file nor an old Windows
        // version points to the libraries page, even when no dependency report was given.
        bool needsMissingLibraries = failure.Reason == GameStartSupportReason.MissingComponent
            && !needsFreshDownload
            && !needsNewerWindows;

        // Guard order matters: a missing or damaged game file wins over a Windows version issue,
        // and both win over the generic missing-component messages.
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
        // Hints are added regardless of the failure reason, because they can explain any kind of
        // start failure.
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
        // A memory value of null skips the hint; the check is strict, so exactly 1536 MB adds
        // nothing.
        if (memory is { } availableMb && availableMb < LowAvailableMemoryMb)
        {
            hints.Add(Format(
                text("GameStartLowMemoryHintFormat", "Only {0} MB of memory was free. Close other programs before starting the game."),
                availableMb));
        }
        // Hints follow the main message after one blank line, one hint per line; with no hints the
        // message is left as it is.
        if (hints.Count > 0)
        {
            // Environment.NewLine keeps line breaks native to the platform the launcher runs on.
            message = message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, hints);
        }

        // A fresh download takes priority over the libraries page; every other reason, including
        // BlockedByWindows and Crashed, falls back to the system requirements page.
        if (needsFreshDownload)
        {
            return new GameClientStartAdvice(message, DownloadUrl, text("Download", "Download"));
        }

        return needsMissingLibraries
            ? new GameClientStartAdvice(message, LibrariesUrl, text("GameStartLibrariesButton", "Download libraries"))
            : new GameClientStartAdvice(message, SystemRequirementsUrl, text("GameStartSystemRequirementsButton", "System requirements"));
    }

    /// <summary>
    /// Formats with the current culture so the number in the low-memory hint, such as 1200, uses
    /// the player's number formatting.
    /// </summary>
    private static string Format(string format, object argument)
    {
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, argument);
    }
}

/// <summary>
/// System facts that explain a failed game start: memory, the real and the reported Windows
/// version, compatibility layers, Wine, graphics adapters, security products and proxy DLLs.
/// </summary>
internal sealed class GameClientSystemInfo
{
    private const string CompatLayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    private static readonly string[] ProxyDllNames =
    [
        "d3d9.dll", "d3d11.dll", "dxgi.dll", "dinput8.dll", "version.dll", "winmm.dll", "opengl32.dll"
    ];

    public IReadOnlyList<string> SecurityProducts { get; private init; } = Array.Empty<string>();
    public bool EmulatesOldWindows { get; private init; }
    public bool IsWine => WineVersion != null;
    public long? TotalRamMb { get; private init; }
    public long? AvailableRamMb { get; private init; }
    public long? CommitLimitMb { get; private init; }
    public long? CommitAvailableMb { get; private init; }
    public string? WindowsName { get; private init; }
    public string? WindowsBuild { get; private init; }
    public string? ReportedWindowsVersion { get; private init; }
    public bool Is64BitWindows { get; private init; }
    public string OsArchitecture { get; private init; } = string.Empty;
    public string? LauncherCompatLayer { get; private init; }
    public string? ClientCompatLayer { get; private init; }
    public string? WineVersion { get; private init; }
    public string? Graphics { get; private init; }
    public string? ProxyDlls { get; private init; }

    internal static GameClientSystemInfo Read()
    {
        var gameDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        var proxyDlls = ProxyDllNames
            .Where(name => File.Exists(Path.Combine(gameDirectory, name)))
            .ToList();
        if (!OperatingSystem.IsWindows())
        {
            return new GameClientSystemInfo
            {
                WindowsName = RuntimeInformation.OSDescription,
                Is64BitWindows = Environment.Is64BitOperatingSystem,
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProxyDlls = proxyDlls.Count == 0 ? null : string.Join(",", proxyDlls)
            };
        }

        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        bool memoryRead = false;
        try
        {
            memoryRead = GlobalMemoryStatusEx(ref memory);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Memory status unavailable: {ex.Message}");
        }

        var realVersion = ReadRealWindowsVersion();
        var reportedVersion = Environment.OSVersion.Version;
        var launcherLayer = ReadCompatLayer(Environment.ProcessPath);
        var clientLayer = ReadCompatLayer(Path.Combine(gameDirectory, "client.exe"));
        return new GameClientSystemInfo
        {
            SecurityProducts = SecurityProductDetector.GetProducts(),
            // An old Windows is emulated when the process sees an older version than the kernel
            // has, or when a compatibility layer names one.
            EmulatesOldWindows = (realVersion != null && reportedVersion < realVersion) ||
                                 IsOldWindowsLayer(launcherLayer) || IsOldWindowsLayer(clientLayer),
            TotalRamMb = memoryRead ? (long)(memory.TotalPhys / 1048576) : null,
            AvailableRamMb = memoryRead ? (long)(memory.AvailPhys / 1048576) : null,
            CommitLimitMb = memoryRead ? (long)(memory.TotalPageFile / 1048576) : null,
            CommitAvailableMb = memoryRead ? (long)(memory.AvailPageFile / 1048576) : null,
            WindowsName = ReadWindowsProductName(),
            WindowsBuild = realVersion?.ToString(),
            ReportedWindowsVersion = reportedVersion.ToString(),
            Is64BitWindows = Environment.Is64BitOperatingSystem,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            LauncherCompatLayer = launcherLayer,
            ClientCompatLayer = clientLayer,
            WineVersion = ReadWineVersion(),
            Graphics = ReadGraphics(),
            ProxyDlls = proxyDlls.Count == 0 ? null : string.Join(",", proxyDlls)
        };
    }

    internal void AddTo(UpdateOperationDiagnostics diagnostics)
    {
        diagnostics.TotalRamMb = TotalRamMb;
        diagnostics.AvailableRamMb = AvailableRamMb;
        diagnostics.CommitLimitMb = CommitLimitMb;
        diagnostics.CommitAvailableMb = CommitAvailableMb;
        diagnostics.WindowsName = WindowsName;
        diagnostics.WindowsBuild = WindowsBuild;
        diagnostics.ReportedWindowsVersion = ReportedWindowsVersion;
        diagnostics.Is64BitWindows = Is64BitWindows;
        diagnostics.OsArchitecture = OsArchitecture;
        diagnostics.LauncherCompatLayer = LauncherCompatLayer;
        diagnostics.ClientCompatLayer = ClientCompatLayer;
        diagnostics.WineVersion = WineVersion;
        diagnostics.Graphics = Graphics;
        diagnostics.SecurityProducts = SecurityProducts.Count == 0 ? null : string.Join(", ", SecurityProducts);
        diagnostics.ProxyDlls = ProxyDlls;
    }

    private static bool IsOldWindowsLayer(string? layer) =>
        layer != null && layer.Split(' ').Any(part =>
            part.StartsWith("WIN", StringComparison.OrdinalIgnoreCase) ||
            part.StartsWith("VISTA", StringComparison.OrdinalIgnoreCase));

    private static Version? ReadRealWindowsVersion()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var info = new OsVersionInfoEx { Size = (uint)Marshal.SizeOf<OsVersionInfoEx>() };
            return RtlGetVersion(ref info) == 0
                ? new Version((int)info.MajorVersion, (int)info.MinorVersion, (int)info.BuildNumber)
                : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] RtlGetVersion failed: {ex.Message}");
            return null;
        }
    }

    private static string? ReadWindowsProductName()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("ProductName") as string;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Windows name unavailable: {ex.Message}");
            return null;
        }
    }

    private static string? ReadCompatLayer(string? exePath)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exePath))
        {
            return null;
        }

        try
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var key = hive.OpenSubKey(CompatLayersKey);
                var value = key?.GetValueNames()
                    .FirstOrDefault(name => string.Equals(name, exePath, StringComparison.OrdinalIgnoreCase)) is { } valueName
                    ? key.GetValue(valueName) as string
                    : null;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Compatibility layer unavailable: {ex.Message}");
        }

        return null;
    }

    private static string? ReadWineVersion()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var ntdll = NativeLibrary.Load("ntdll.dll");
            if (!NativeLibrary.TryGetExport(ntdll, "wine_get_version", out var export))
            {
                return null;
            }

            var getVersion = Marshal.GetDelegateForFunctionPointer<WineGetVersion>(export);
            return Marshal.PtrToStringAnsi(getVersion()) ?? "unknown";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Wine check failed: {ex.Message}");
            return null;
        }
    }

    private static string? ReadGraphics()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController");
            var adapters = searcher.Get()
                .Cast<ManagementObject>()
                .Select(adapter => $"{adapter["Name"]} ({adapter["DriverVersion"]})")
                .ToList();
            return adapters.Count == 0 ? null : string.Join("; ", adapters);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Graphics adapters unavailable: {ex.Message}");
            return null;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr WineGetVersion();

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public uint Size;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint BuildNumber;
        public uint PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CsdVersion;
        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        public ushort SuiteMask;
        public byte ProductType;
        public byte Reserved;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);
}
