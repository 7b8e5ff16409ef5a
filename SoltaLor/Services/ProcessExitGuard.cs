using System;
using System.Threading;

namespace SoltaLor.Services;

/// <summary>
/// Ends the process once; a second exit request (for example from a handler that runs during
/// shutdown) is ignored instead of re-entering Environment.Exit.
/// </summary>
public static class ProcessExitGuard
{
    private static int _exitRequested;

    public static void Exit(int exitCode)
    {
        if (Interlocked.Exchange(ref _exitRequested, 1) != 0)
        {
            Console.WriteLine($"[ProcessExitGuard] Exit({exitCode}) ignored, the process is already exiting");
            return;
        }

        Console.WriteLine($"[ProcessExitGuard] Exiting with code {exitCode}");
        Environment.Exit(exitCode);
    }
}
