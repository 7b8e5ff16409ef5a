using System;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// A top-level window found on the desktop.
/// </summary>
internal sealed record GameClientWindow(string ClassName, string Title, bool Visible, string Text);

/// <summary>
/// How the game process behaved in the moments after it was launched.
/// </summary>
internal sealed record GameClientStartResult(
    bool ExitedDuringWatch,
    int? ExitCode,
    TimeSpan Alive,
    bool GameWindowSeen,
    bool IntroSeen,
    IReadOnlyList<string> Messages);

/// <summary>
/// Windows Error Reporting crash dump of the game: the crash code and the faulting module.
/// </summary>
internal sealed record GameClientCrashDump(string Code, string FaultModule);
