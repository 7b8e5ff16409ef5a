/*
 * Observes a game client just after launch and gathers the evidence used to explain a failed
 * start. WatchAsync polls an IStartedGameClient until it exits or a time limit passes. On every
 * round it calls CollectWindows to record whether the game window or some other visible window
 * appeared, and what text any message box showed. FindCrashDumpAsync locates a minidump written
 * since the start, ReadCrashDump pulls the exception code and faulting module out of it, and three
 * keyword tests sort message texts. ReadFileVersion and the two ReadRendererState overloads add
 * file facts, while SystemStartedGameClient supplies the real process and its windows through
 * Win32 calls.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SoltaLor.Services;

/// <summary>
/// Watches a freshly started game client for the first seconds of its life: whether it exits,
/// which windows and message boxes it shows, and what it leaves behind (crash dumps).
/// </summary>
internal static class GameClientStartWatcher
{
    /// <summary>
    /// How long a client that has shown its game window is watched from its start.
    /// </summary>
    internal static readonly TimeSpan WatchDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a client is watched while no game window has appeared yet.
    /// </summary>
    internal static readonly TimeSpan WindowlessWatchDuration = TimeSpan.FromSeconds(60);

    /// <summary>
    /// FindCrashDumpAsync waits this long between folder scans; WatchAsync receives its interval as
    /// a parameter instead.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private const string GameWindowTitle = "Chronicles of Pelvatra";
    /// <summary>
    /// #32770 is the Win32 dialog window class, which standard message boxes use.
    /// </summary>
    private const string MessageBoxClassName = "#32770";
    /// <summary>
    /// The longest wait for a dump after a crash-style exit code.
    /// </summary>
    private static readonly TimeSpan CrashDumpWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Matched by exact file name in the folder checks and case-insensitively against the names of
    /// loaded modules.
    /// </summary>
    private static readonly string[] RendererFiles =
    [
        "d3d9.dll", "d3d11.dll", "dxgi.dll", "d3dcompiler_47.dll", "opengl32.dll", "vulkan-1.dll", "dinput8.dll"
    ];

    internal static DateTime ReadStartTimeUtc(IStartedGameClient client)
    {
        try
        {
            return client.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // Falls back to the current time. A later ExitTime minus this value then comes out
            // negative, and WatchAsync replaces it with its stopwatch time.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Polls the client until it exits or the watch ends: WatchDuration once its game window was
    /// seen, WindowlessWatchDuration while it has none.
    /// </summary>
    internal static async Task<GameClientStartResult> WatchAsync(
        IStartedGameClient client,
        TimeSpan watchDuration,
        TimeSpan windowlessWatchDuration,
        TimeSpan pollInterval)
    {
        // Both limits are measured by this stopwatch, that is, from the call to WatchAsync and not
        // from the process start.
        var stopwatch = Stopwatch.StartNew();
        bool gameWindowSeen = false;
        bool introSeen = false;
        var messages = new List<string>();

        while (true)
        {
            // Windows are sampled before the exit check, so the round that sees the exit still
            // takes one last sample.
            CollectWindows(client, ref gameWindowSeen, ref introSeen, messages);
            if (client.HasExited)
            {
                break;
            }

            // The limit switches as soon as a game window is seen. Example with the defaults: with
            // no window at 30 s, 30 s of the 60 s remain. If a game window first appears at 25 s,
            // the limit becomes 20 s, the remaining time is negative, and the watch ends at once.
            var limit = gameWindowSeen ? watchDuration : windowlessWatchDuration;
            var remaining = limit - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                // Ending on time passes false and no exit code, whereas the exit path passes true
                // and the code.
                return new GameClientStartResult(false, null, stopwatch.Elapsed, gameWindowSeen, introSeen, messages);
            }

            // Each wait lasts one poll interval, or only the remaining time when that is shorter,
            // so the limit is never overshot by a whole interval. A cancelled wait simply starts
            // the next round.
            using var wait = new CancellationTokenSource(remaining < pollInterval ? remaining : pollInterval);
            try
            {
                await client.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The exit code and lifetime default to "no code" and the stopwatch time, because reading
        // them can throw when the process information is unavailable.
        int? exitCode = null;
        var alive = stopwatch.Elapsed;
        try
        {
            exitCode = client.ExitCode;
            // The lifetime comes from the process's own start and exit times, so it includes any
            // time before the watch began.
            alive = client.ExitTime.ToUniversalTime() - ReadStartTimeUtc(client);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
        }

        // A negative span, for example after the start time fell back to the current time, is
        // replaced by the watched time.
        if (alive < TimeSpan.Zero)
        {
            alive = stopwatch.Elapsed;
        }

        Console.WriteLine($"[GameClientStartWatcher] Client {client.Id} exited after {alive.TotalSeconds:0.0} s with {exitCode?.ToString() ?? "no code"}.");
        return new GameClientStartResult(true, exitCode, alive, gameWindowSeen, introSeen, messages);
    }

    private static void CollectWindows(
        IStartedGameClient client,
        ref bool gameWindowSeen,
        ref bool introSeen,
        List<string> messages)
    {
        IReadOnlyList<GameClientWindow> windows;
        try
        {
            windows = client.GetWindows();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientStartWatcher] Could not read the client's windows: {ex.Message}");
            return;
        }

        foreach (var window in windows)
        {
            // Message boxes are recorded whether visible or not, and never count as game or intro
            // windows. Their text comes from the static child controls, or from the title when
            // those are blank, and a text that is already stored after trimming is not added
            // again.
            if (window.ClassName == MessageBoxClassName)
            {
                var text = string.IsNullOrWhiteSpace(window.Text) ? window.Title : window.Text;
                if (!string.IsNullOrWhiteSpace(text) && !messages.Contains(text.Trim()))
                {
                    messages.Add(text.Trim());
                }

                continue;
            }

            // Invisible windows that are not dialogs are ignored.
            if (!window.Visible)
            {
                continue;
            }

            // This is an ordinal, case-sensitive prefix match on the title; every other visible
            // window counts as an intro window.
            if (window.Title.StartsWith(GameWindowTitle, StringComparison.Ordinal))
            {
                gameWindowSeen = true;
            }
            else
            {
                introSeen = true;
            }
        }
    }

    /// <summary>
    /// Each test is a case-insensitive substring match, and a null or empty message matches
    /// nothing. One text can fall into several categories: "Fatal error: could not load
    /// settings.ini" is a crash, a settings and a data-load message at once.
    /// </summary>
    internal static bool IsCrashMessage(string message) =>
        ContainsAny(message, "crash", "exception", "fatal error", "access violation", "has stopped working");

    internal static bool IsSettingsMessage(string message) =>
        ContainsAny(message, "settings", ".ini", "configuration", "resolution");

    internal static bool IsDataLoadMessage(string message) =>
        ContainsAny(message, ".fdb", "failed to load", "cannot load", "could not load", "data file");

    private static bool ContainsAny(string message, params string[] parts) =>
        !string.IsNullOrEmpty(message) &&
        parts.Any(part => message.Contains(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds the newest *.dmp written since the start. Windows writes the dump after the process
    /// is gone, so a crash exit code waits a few seconds for it to appear.
    /// </summary>
    internal static async Task<string?> FindCrashDumpAsync(string crashDir, DateTime startedUtc, int? exitCode)
    {
        // A crash exit is an exit code whose unsigned value is at least 0xC0000000. Example:
        // -1073741819 read as a uint is 0xC0000005, so the search waits up to 5 s; exit code 1, or
        // no code at all, gives a zero wait and a single scan.
        bool crashExit = exitCode is { } code && unchecked((uint)code) >= 0xC0000000u;
        var deadline = DateTime.UtcNow + (crashExit ? CrashDumpWait : TimeSpan.Zero);
        while (true)
        {
            var dump = FindNewestDump(crashDir, startedUtc);
            // The first scan always runs, and the loop ends as soon as a dump turns up or the
            // deadline passes.
            if (dump != null || DateTime.UtcNow >= deadline)
            {
                return dump;
            }

            await Task.Delay(PollInterval).ConfigureAwait(false);
        }
    }

    private static string? FindNewestDump(string crashDir, DateTime startedUtc)
    {
        try
        {
            if (!Directory.Exists(crashDir))
            {
                return null;
            }

            // Subfolders are searched too. Dumps written up to 2 s before the start are accepted,
            // and the one written last is returned.
            return new DirectoryInfo(crashDir)
                .EnumerateFiles("*.dmp", SearchOption.AllDirectories)
                .Where(file => file.LastWriteTimeUtc >= startedUtc.AddSeconds(-2))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[GameClientStartWatcher] Could not read the crash folder: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads the exception code and the module holding the faulting address from a minidump.
    /// </summary>
    internal static GameClientCrashDump? ReadCrashDump(string path)
    {
        try
        {
            byte[] data = File.ReadAllBytes(path);
            // A file shorter than 32 bytes, or without the expected signature in its first four
            // bytes, is not read as a minidump.
            if (data.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x504D444Du)
            {
                return null;
            }

            // The header holds the stream count at offset 8 and the stream directory's offset at
            // 12. Each directory entry is 12 bytes, with the stream type first and the stream's
            // offset at byte 8.
            uint streamCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
            uint directory = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
            uint? exceptionCode = null;
            ulong exceptionAddress = 0;
            int moduleList = -1;
            for (uint i = 0; i < streamCount; i++)
            {
                // Checked casts turn offsets beyond int range into OverflowException, and reads
                // past the end of the array throw ArgumentOutOfRangeException. The catch below
                // handles both and returns null.
                int entry = checked((int)(directory + i * 12));
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entry));
                int rva = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entry + 8)));
                // Type 6 is read as the exception stream, with the code at +8 and the address at
                // +24, and type 4 as the module list. Without an exception stream the method
                // returns null.
                if (type == 6)
                {
                    exceptionCode = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(rva + 8));
                    exceptionAddress = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(rva + 24));
                }
                else if (type == 4)
                {
                    moduleList = rva;
                }
            }

            if (exceptionCode is null)
            {
                return null;
            }

            string module = "unknown";
            if (moduleList >= 0)
            {
                // The module list is a count followed by 108-byte entries, each holding the base
                // address at +0, the size at +8 and the name's offset at +20. The first module
                // whose range contains the faulting address is used.
                uint count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(moduleList));
                for (uint i = 0; i < count; i++)
                {
                    int item = checked((int)(moduleList + 4 + i * 108));
                    ulong baseAddress = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(item));
                    uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(item + 8));
                    if (exceptionAddress < baseAddress || exceptionAddress >= baseAddress + size)
                    {
                        continue;
                    }

                    int nameRva = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(item + 20)));
                    // The name is a length-prefixed UTF-16 string whose length is taken as a byte
                    // count. Example: base 0x140000000, fault at 0x140012A40 and path
                    // C:\Game\client.exe give "client.exe+0x12A40".
                    int nameLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(nameRva)));
                    string name = Encoding.Unicode.GetString(data, nameRva + 4, nameLength);
                    // Backslashes become slashes so that Path.GetFileName also strips Windows
                    // folders when this runs on Linux.
                    module = Path.GetFileName(name.Replace('\\', '/')) + "+0x" + (exceptionAddress - baseAddress).ToString("X");
                    break;
                }
            }

            // The code is written as eight hex digits, for example 0xC0000005; a fault outside
            // every listed module keeps "unknown".
            return new GameClientCrashDump("0x" + exceptionCode.Value.ToString("X8"), module);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            Console.WriteLine($"[GameClientStartWatcher] Could not read crash dump {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    internal static string? ReadFileVersion(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            // A blank version becomes null, and any other version is trimmed.
            return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The graphics libraries lying next to the client (game folder and win64), which decide the
    /// renderer the client loads; "none" when there are none.
    /// </summary>
    internal static string ReadRendererState(string gameDir)
    {
        var found = new List<string>();
        // The game folder is listed before win64. Entries read "relative path:size in bytes", for
        // example "d3d9.dll:1048576,win64\dxgi.dll:2048" on Windows.
        foreach (var folder in new[] { gameDir, Path.Combine(gameDir, "win64") })
        {
            foreach (var file in RendererFiles)
            {
                var path = Path.Combine(folder, file);
                if (File.Exists(path))
                {
                    found.Add($"{Path.GetRelativePath(gameDir, path)}:{new FileInfo(path).Length}");
                }
            }
        }

        return found.Count == 0 ? "none" : string.Join(",", found);
    }

    /// <summary>
    /// As ReadRendererState(gameDir), plus the graphics libraries the client process has loaded
    /// while it still runs.
    /// </summary>
    internal static string ReadRendererState(string gameDir, int pid)
    {
        var state = ReadRendererState(gameDir);
        try
        {
            // GetProcessById throws when no such process runs, and reading Modules can fail for an
            // exited or inaccessible process. Either way only the folder state is returned,
            // followed by "process=exited".
            using var process = Process.GetProcessById(pid);
            var loaded = process.Modules
                .Cast<ProcessModule>()
                .Select(module => module.ModuleName)
                .Where(name => RendererFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Example: "none; loaded=d3d9.dll" when nothing lies next to the client but the
            // process has loaded d3d9.dll.
            return $"{state}; loaded={(loaded.Count == 0 ? "none" : string.Join(",", loaded))}";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return $"{state}; process=exited";
        }
    }

    /// <summary>
    /// The started client as a system process. Its windows come from EnumWindows, so off Windows
    /// it has none.
    /// </summary>
    internal sealed class SystemStartedGameClient(Process process) : IStartedGameClient
    {
        /// <summary>
        /// Each member reads the wrapped Process directly. ExitCode and ExitTime throw until the
        /// process has exited, and WatchAsync catches that.
        /// </summary>
        public int Id => process.Id;

        public bool HasExited => process.HasExited;

        public int ExitCode => process.ExitCode;

        public DateTime StartTime => process.StartTime;

        public DateTime ExitTime => process.ExitTime;

        public IReadOnlyList<GameClientWindow> GetWindows()
        {
            if (!OperatingSystem.IsWindows())
            {
                return Array.Empty<GameClientWindow>();
            }

            var windows = new List<GameClientWindow>();
            uint processId = (uint)process.Id;
            // EnumWindows walks every top-level window. Only windows whose owning process id
            // matches are kept, and returning true continues the enumeration.
            EnumWindows((handle, _) =>
            {
                GetWindowThreadProcessId(handle, out uint owner);
                if (owner == processId)
                {
                    windows.Add(new GameClientWindow(
                        ReadClassName(handle),
                        ReadWindowText(handle),
                        IsWindowVisible(handle),
                        ReadDialogText(handle)));
                }

                return true;
            }, IntPtr.Zero);
            return windows;
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) =>
            process.WaitForExitAsync(cancellationToken);

        /// <summary>
        /// Disposes the wrapped Process, so the wrapper must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            process.Dispose();
        }

        internal static string ReadClassName(IntPtr handle)
        {
            var buffer = new StringBuilder(256);
            // The class name is read into a 256-character buffer; a zero return means failure and
            // gives an empty string.
            return GetClassName(handle, buffer, buffer.Capacity) > 0 ? buffer.ToString() : string.Empty;
        }

        internal static string ReadWindowText(IntPtr handle)
        {
            int length = GetWindowTextLength(handle);
            if (length <= 0)
            {
                return string.Empty;
            }

            // The extra character leaves room for the terminating null that GetWindowText writes;
            // without it the last character would be cut off.
            var buffer = new StringBuilder(length + 1);
            GetWindowText(handle, buffer, buffer.Capacity);
            return buffer.ToString();
        }

        /// <summary>
        /// A message box keeps its text in a static child control; the texts of all children are
        /// joined.
        /// </summary>
        private static string ReadDialogText(IntPtr handle)
        {
            var parts = new List<string>();
            // EnumChildWindows visits all descendants, so nested Static controls count too. Their
            // texts are joined with single spaces: "Error" and "Could not load data.fdb" become
            // "Error Could not load data.fdb".
            EnumChildWindows(handle, (child, _) =>
            {
                if (ReadClassName(child) == "Static")
                {
                    var text = ReadWindowText(child);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text.Trim());
                    }
                }

                return true;
            }, IntPtr.Zero);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The same callback shape serves both EnumWindows and EnumChildWindows.
        /// </summary>
        internal delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        internal static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr handle);

        /// <summary>
        /// CharSet.Unicode binds the wide-character versions, so the StringBuilder receives UTF-16
        /// text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr handle, StringBuilder className, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr handle);
    }
}
