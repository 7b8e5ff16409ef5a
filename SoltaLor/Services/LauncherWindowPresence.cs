using System;

namespace SoltaLor.Services;

/// <summary>
/// Whether the main launcher window is on screen (visible and not minimized), for timers and
/// animations that pause while nobody can see them.
/// </summary>
public static class LauncherWindowPresence
{
    public static bool IsShown { get; private set; }

    /// <summary>
    /// Raised only when the state actually changes.
    /// </summary>
    public static event Action<bool>? Changed;

    public static void Update(bool isShown)
    {
        if (IsShown == isShown)
        {
            return;
        }

        IsShown = isShown;
        Changed?.Invoke(isShown);
    }
}
