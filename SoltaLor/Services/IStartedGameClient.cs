/*
 * Describes a started game client that must be disposed: its id, whether and when it exited, its
 * exit code, its start time, its current windows, and an awaitable wait for exit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

internal interface IStartedGameClient : IDisposable
{
    int Id { get; }

    bool HasExited { get; }

    int ExitCode { get; }

    DateTime StartTime { get; }

    DateTime ExitTime { get; }

    IReadOnlyList<GameClientWindow> GetWindows();

    Task WaitForExitAsync(CancellationToken cancellationToken);
}
