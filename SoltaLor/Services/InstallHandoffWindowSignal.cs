/*
 * Uses a named, manual-reset Windows event, keyed by a handoff token, as a flag shared between
 * processes. One process owns the event through TryCreate and polls IsSet, while another checks
 * for it with IsSetupFileWaiting and raises it with Signal. Manual reset keeps the flag set once
 * it has been raised. Off Windows or with a blank token, every entry point does nothing, and
 * failures are logged rather than thrown.
 */
using System;
using System.Threading;

namespace SoltaLor.Services;

internal sealed class InstallHandoffWindowSignal : IDisposable {
    private readonly EventWaitHandle _handle;

    private InstallHandoffWindowSignal(EventWaitHandle handle) {
        _handle = handle;
    }

    /// <summary>
    /// The Local\ prefix keeps the name inside the current session.
    /// </summary>
    internal static string GetName(string handoffToken) => "Local\\ArcadiaHandoffShown_" + handoffToken;

    internal bool IsSet {
        get {
            try {
                // A zero timeout tests the state without blocking.
                return _handle.WaitOne(0);
            }
            catch (ObjectDisposedException) {
                return false;
            }
        }
    }

    internal static InstallHandoffWindowSignal? TryCreate(string handoffToken) {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(handoffToken))
            return null;
        try {
            // If an event with this name already exists, the constructor opens it instead of
            // creating a new one.
            return new InstallHandoffWindowSignal(new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.ManualReset,
                name: GetName(handoffToken)));
        }
        catch (Exception ex) {
            Console.WriteLine("[INSTALL_HANDOFF] Window signal could not be created: " + ex.Message);
            return null;
        }
    }

    internal static bool IsSetupFileWaiting(string handoffToken) {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(handoffToken))
            return false;
        try {
            // The event exists only while some process holds a handle, such as one from TryCreate,
            // so the handle opened here is closed right away.
            if (EventWaitHandle.TryOpenExisting(GetName(handoffToken), out var handle)) {
                handle.Dispose();
                return true;
            }
        }
        catch (Exception ex) {
            Console.WriteLine("[INSTALL_HANDOFF] Window signal could not be checked: " + ex.Message);
        }
        return false;
    }

    internal static void Signal(string handoffToken) {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(handoffToken))
            return;
        try {
            if (EventWaitHandle.TryOpenExisting(GetName(handoffToken), out var handle)) {
                using (handle)
                    handle.Set();
            }
        }
        catch (Exception ex) {
            Console.WriteLine("[INSTALL_HANDOFF] Window signal could not be sent: " + ex.Message);
        }
    }

    public void Dispose() {
        _handle.Dispose();
    }
}
