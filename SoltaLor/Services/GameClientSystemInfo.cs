/*
 * Collects a snapshot of the machine for failed-start diagnostics and copies it into an
 * UpdateOperationDiagnostics. Read builds the snapshot in one pass. Off Windows it fills only the
 * OS description, the architecture and the proxy DLL list. On Windows it adds memory figures, the
 * real and the process-reported Windows version, compatibility layers for the launcher and
 * client.exe, the Wine version, graphics adapters and security products. The probes in this class
 * catch their own failures, log them and leave their value null, and AddTo then writes the
 * readings into the diagnostics object.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// System facts that explain a failed game start: memory, the real and the reported Windows
/// version, compatibility layers, Wine, graphics adapters, security products and proxy DLLs.
/// </summary>
internal sealed class GameClientSystemInfo
{
    /// <summary>
    /// Compatibility layers are stored as values named by the full executable path under this key,
    /// which is read from both HKCU and HKLM.
    /// </summary>
    private const string CompatLayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Looked for by file name in the launcher's folder; the names of those present are joined into
    /// ProxyDlls.
    /// </summary>
    private static readonly string[] ProxyDllNames =
    [
        "d3d9.dll", "d3d11.dll", "dxgi.dll", "dinput8.dll", "version.dll", "winmm.dll", "opengl32.dll"
    ];

    public IReadOnlyList<string> SecurityProducts { get; private init; } = Array.Empty<string>();
    public bool EmulatesOldWindows { get; private init; }
    /// <summary>
    /// True whenever ReadWineVersion found the Wine export, even if the version string itself was
    /// unreadable.
    /// </summary>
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
        // The launcher's own folder serves as the game folder, and proxy DLLs and client.exe are
        // looked for there. AppContext.BaseDirectory is used when the process path is unknown.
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

        // GlobalMemoryStatusEx needs Length set to the structure size before the call.
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        bool memoryRead = false;
        try
        {
            // A false return or an exception leaves memoryRead false, so all four memory values
            // stay null.
            memoryRead = GlobalMemoryStatusEx(ref memory);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientSystemInfo] Memory status unavailable: {ex.Message}");
        }

        // RtlGetVersion gives the kernel's version, while Environment.OSVersion gives the version
        // the process is told. A real 10.0.19045 with a reported 6.2.9200 makes EmulatesOldWindows
        // true.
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

    /// <summary>
    /// Overwrites each target field, writing null where a reading is unavailable.
    /// </summary>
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
        // An empty product list is stored as null; otherwise the names are joined with ", ".
        diagnostics.SecurityProducts = SecurityProducts.Count == 0 ? null : string.Join(", ", SecurityProducts);
        diagnostics.ProxyDlls = ProxyDlls;
    }

    /// <summary>
    /// The layer string is split on spaces, and any token that starts with WIN or VISTA in any case
    /// counts. Example: "~ WIN7RTM" matches, but "~ HIGHDPIAWARE" does not.
    /// </summary>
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
            // Size must hold the structure size. A status of 0 means success, and any other status
            // gives null.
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
            // Returns null when the key or the ProductName value is absent, or when the value is
            // not a string.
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
        // A null process path, possible when Environment.ProcessPath is unknown, gives null
        // without touching the registry.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exePath))
        {
            return null;
        }

        try
        {
            // The current user's setting is checked before the machine-wide one. Value names are
            // compared with the path case-insensitively, and the first non-blank value is returned
            // trimmed.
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
            // Only Wine's ntdll exports wine_get_version, so without that export the result is
            // null.
            var ntdll = NativeLibrary.Load("ntdll.dll");
            if (!NativeLibrary.TryGetExport(ntdll, "wine_get_version", out var export))
            {
                return null;
            }

            var getVersion = Marshal.GetDelegateForFunctionPointer<WineGetVersion>(export);
            // The export returns a pointer to an ANSI string; a null pointer is reported as
            // "unknown", so IsWine is still true.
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
            // Each video controller from WMI is listed as "Name (DriverVersion)" and joined with
            // "; ", and no adapters gives null.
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

    /// <summary>
    /// Matches the export's signature: no arguments, and a pointer to the version string as the
    /// result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr WineGetVersion();

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        /// <summary>
        /// Read as the commit limit and the available commit, in bytes.
        /// </summary>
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
        /// <summary>
        /// A fixed inline buffer of 128 characters, so Marshal.SizeOf counts it in Size.
        /// </summary>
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

    /// <summary>
    /// Returns an NTSTATUS code, where 0 means success.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);
}
