using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia.Threading;
using SoltaLor.ViewModels;

namespace SoltaLor.Services;

public enum GameClientCloseResult
{
    Closed,
    StillRunning,
    Error,
}

/// <summary>
/// Wraps a running client process so closing can first try the main window and then Kill.
/// </summary>
public interface IGameClientProcess : IDisposable
{
    int Id { get; }
    string FileName { get; }
    bool HasExited { get; }
    void Refresh();
    bool CloseMainWindow();
    void Kill();
    Task WaitForExitAsync();
}

public interface IGameClientProcessAdapter
{
    IReadOnlyList<IGameClientProcess> GetClientProcesses();
}
