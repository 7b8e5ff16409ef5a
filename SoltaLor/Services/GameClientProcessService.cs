/*
 * Finds running processes whose executable is client.exe in the launcher's own directory and shuts
 * them down in two phases. CloseGameClientsAsync first asks each match to close its main window
 * and polls until none remain or the graceful timeout passes. It then kills whatever is left and
 * polls again for the force timeout. Each phase takes a fresh snapshot through the adapter,
 * filters it by path, and disposes the handles when done.
 */
using System.Diagnostics;

namespace SoltaLor.Services;

public sealed class GameClientProcessService
{
    private readonly IGameClientProcessAdapter _processAdapter;
    private readonly Func<string> _launcherDirectoryProvider;
    private readonly Func<TimeSpan, Task> _delayAsync;
    private readonly TimeSpan _gracefulCloseTimeout;
    private readonly TimeSpan _forceCloseTimeout;
    private readonly TimeSpan _processExitSignalTimeout;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Shared by all instances and written through Interlocked. It starts at DateTime.MinValue, so
    /// before any close request CloseRequestedSince is true only for DateTime.MinValue itself.
    /// </summary>
    private static long _closeRequestedTicks = DateTime.MinValue.Ticks;

    /// <summary>
    /// Uses the real process list, the running executable's directory (or AppContext.BaseDirectory
    /// when that is null), and Task.Delay.
    /// </summary>
    public GameClientProcessService()
        : this(
            new SystemGameClientProcessAdapter(),
            () => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
            Task.Delay)
    {
    }

    /// <summary>
    /// Adapter, directory source and delay are required; null timeouts fall back to defaults. With
    /// the defaults a full close can poll for about 5 s, plus up to two 1 s exit waits.
    /// </summary>
    internal GameClientProcessService(
        IGameClientProcessAdapter processAdapter,
        Func<string> launcherDirectoryProvider,
        Func<TimeSpan, Task> delayAsync,
        TimeSpan? gracefulCloseTimeout = null,
        TimeSpan? forceCloseTimeout = null,
        TimeSpan? processExitSignalTimeout = null,
        TimeSpan? pollInterval = null)
    {
        _processAdapter = processAdapter ?? throw new ArgumentNullException(nameof(processAdapter));
        _launcherDirectoryProvider = launcherDirectoryProvider ?? throw new ArgumentNullException(nameof(launcherDirectoryProvider));
        _delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
        _gracefulCloseTimeout = gracefulCloseTimeout ?? TimeSpan.FromSeconds(2);
        _forceCloseTimeout = forceCloseTimeout ?? TimeSpan.FromSeconds(3);
        _processExitSignalTimeout = processExitSignalTimeout ?? TimeSpan.FromSeconds(1);
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
    }

    /// <summary>
    /// Stores the current UTC time as ticks; a later CloseRequestedSince(t) returns true for any t
    /// at or before this moment.
    /// </summary>
    internal static void NoteCloseRequested()
    {
        Interlocked.Exchange(ref _closeRequestedTicks, DateTime.UtcNow.Ticks);
    }

    internal static bool CloseRequestedSince(DateTime utc)
    {
        return Interlocked.Read(ref _closeRequestedTicks) >= utc.Ticks;
    }

    public int GetGameClientCount()
    {
        using var processes = GetRelevantGameClients();
        return processes.Count;
    }

    /// <summary>
    /// Returns Closed at once when nothing matches, without recording a close request. Any
    /// exception is written to the console and reported as Error rather than thrown.
    /// </summary>
    public async Task<GameClientCloseResult> CloseGameClientsAsync()
    {
        try
        {
            if (GetGameClientCount() == 0)
                return GameClientCloseResult.Closed;

            // Recorded before any window is asked to close, so the timestamp precedes every exit
            // the close causes.
            NoteCloseRequested();
            await RequestCloseMainWindowsAsync();
            if (await WaitUntilNoGameClientsAsync(_gracefulCloseTimeout))
                return GameClientCloseResult.Closed;

            // Reached only when clients survive the graceful phase. A new snapshot is taken, so
            // processes that already exited are skipped.
            await KillRemainingClientsAsync();
            return await WaitUntilNoGameClientsAsync(_forceCloseTimeout)
                ? GameClientCloseResult.Closed
                : GameClientCloseResult.StillRunning;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameClientProcessService] Failed to close game clients: {ex.Message}");
            return GameClientCloseResult.Error;
        }
    }

    private async Task RequestCloseMainWindowsAsync()
    {
        using var processes = GetRelevantGameClients();
        foreach (var process in processes)
        {
            try
            {
                // Refresh drops cached state so that HasExited is current; a failure on one
                // process is logged and the loop goes on.
                process.Refresh();
                if (!process.HasExited)
                    process.CloseMainWindow();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameClientProcessService] Failed to request close for process {process.Id}: {ex.Message}");
            }
        }

        // Awaited inside the using scope, because the handles must stay undisposed while their
        // exits are awaited.
        await WaitForKnownProcessesAsync(processes);
    }

    private async Task KillRemainingClientsAsync()
    {
        using var processes = GetRelevantGameClients();
        foreach (var process in processes)
        {
            try
            {
                process.Refresh();
                if (!process.HasExited)
                    process.Kill();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameClientProcessService] Failed to kill process {process.Id}: {ex.Message}");
            }
        }

        await WaitForKnownProcessesAsync(processes);
    }

    /// <summary>
    /// Checks at least once, even for a zero timeout. With 2 s and 250 ms polling that is about
    /// eight checks, plus a final one after the deadline so a late exit still counts.
    /// </summary>
    private async Task<bool> WaitUntilNoGameClientsAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow.Add(timeout);
        do
        {
            if (GetGameClientCount() == 0)
                return true;

            await _delayAsync(_pollInterval);
        } while (DateTime.UtcNow < deadline);

        return GetGameClientCount() == 0;
    }

    private async Task WaitForKnownProcessesAsync(IEnumerable<IGameClientProcess> processes)
    {
        var waits = processes
            .Where(process => !process.HasExited)
            .Select(process => process.WaitForExitAsync())
            .ToArray();
        if (waits.Length == 0)
            return;

        // Waits for all exits but no longer than the exit-signal timeout; a timeout completes
        // normally and the caller's polling decides the outcome.
        await Task.WhenAny(Task.WhenAll(waits), _delayAsync(_processExitSignalTimeout));
    }

    /// <summary>
    /// Matches by full path, ignoring case, so same-named processes elsewhere are left alone; with
    /// launcher directory C:\Games the expected path is C:\Games\client.exe. Non-matching
    /// processes, and those whose FileName read throws, are disposed at once.
    /// </summary>
    private DisposableProcessList GetRelevantGameClients()
    {
        var launcherDirectory = _launcherDirectoryProvider();
        var expectedPath = Path.Combine(launcherDirectory, "client.exe");
        var snapshot = _processAdapter.GetClientProcesses();
        var candidates = new List<IGameClientProcess>();
        foreach (var process in snapshot)
        {
            try
            {
                if (string.Equals(process.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(process);
                else
                    process.Dispose();
            }
            catch
            {
                process.Dispose();
            }
        }

        return new DisposableProcessList(candidates);
    }

    /// <summary>
    /// Lets one using dispose every handle; an error disposing one handle is swallowed so the rest
    /// are still disposed.
    /// </summary>
    private sealed class DisposableProcessList(IEnumerable<IGameClientProcess> processes) : List<IGameClientProcess>(processes), IDisposable
    {
        public void Dispose()
        {
            foreach (var process in this)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    private sealed class SystemGameClientProcessAdapter : IGameClientProcessAdapter
    {
        public IReadOnlyList<IGameClientProcess> GetClientProcesses()
        {
            return Process.GetProcessesByName("client")
                .Select(process => (IGameClientProcess)new SystemGameClientProcess(process))
                .ToList();
        }
    }

    private sealed class SystemGameClientProcess(Process process) : IGameClientProcess
    {
        public int Id => process.Id;

        public string? FileName => process.MainModule?.FileName;

        public bool HasExited => process.HasExited;

        public void Refresh()
        {
            process.Refresh();
        }

        public bool CloseMainWindow()
        {
            return process.CloseMainWindow();
        }

        public void Kill()
        {
            process.Kill();
        }

        public Task WaitForExitAsync()
        {
            return process.WaitForExitAsync();
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
