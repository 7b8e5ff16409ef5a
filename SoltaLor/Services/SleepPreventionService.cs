/*
 * Keeps Windows from sleeping while at least one caller holds a lease. Acquire counts holders
 * under a lock. The first holder creates a power request carrying the given reason and marks it
 * system-required. Disposing the last active lease clears and closes that request. On non-Windows
 * systems, or when the request cannot be made, Acquire returns an inactive lease whose Dispose
 * does nothing, so callers can dispose every returned lease without checking it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SoltaLor.Services;

internal static class SleepPreventionService
{
    /// <summary>
    /// Values passed to PowerSetRequest and PowerClearRequest; this class only ever uses
    /// PowerRequestSystemRequired.
    /// </summary>
    private enum PowerRequestType
    {
        PowerRequestDisplayRequired = 0,
        PowerRequestSystemRequired = 1
    }

    /// <summary>
    /// Version and flag for ReasonContext; the flag tells Windows that the reason is a plain string
    /// in SimpleReasonString.
    /// </summary>
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x00000001;

    /// <summary>
    /// Guards _request and _holders together, so the count and the handle always change as one
    /// step.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Zero means no live request; it is assigned only after both PowerCreateRequest and
    /// PowerSetRequest succeed.
    /// </summary>
    private static IntPtr _request = IntPtr.Zero;
    /// <summary>
    /// Number of active leases; the request lives while this is above zero.
    /// </summary>
    private static int _holders;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the failure codes that TryCreateRequest
    /// logs.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr powerRequest, PowerRequestType requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr powerRequest, PowerRequestType requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The first caller creates the request and later callers only add to the count, so a second
    /// reason string is ignored. Example: two Acquire calls give a count of 2, and the request is
    /// cleared only when the second active lease is disposed.
    /// </summary>
    internal static IDisposable Acquire(string reason)
    {
        if (!OperatingSystem.IsWindows())
            return new Lease(false);

        lock (Gate)
        {
            // If creation fails the count stays 0, so the next Acquire tries again.
            if (_holders == 0 && !TryCreateRequest(reason))
                return new Lease(false);

            _holders++;
            return new Lease(true);
        }
    }

    /// <summary>
    /// Called under Gate, and only when no holder exists.
    /// </summary>
    private static bool TryCreateRequest(string reason)
    {
        try
        {
            var context = new ReasonContext
            {
                Version = PowerRequestContextVersion,
                Flags = PowerRequestContextSimpleString,
                SimpleReasonString = reason
            };

            var request = PowerCreateRequest(ref context);
            // Both a null handle and -1 (INVALID_HANDLE_VALUE) count as failure.
            if (request == IntPtr.Zero || request == new IntPtr(-1))
            {
                Console.WriteLine($"[SLEEP_PREVENTION] Power request could not be created: {Marshal.GetLastWin32Error()}");
                return false;
            }

            if (!PowerSetRequest(request, PowerRequestType.PowerRequestSystemRequired))
            {
                Console.WriteLine($"[SLEEP_PREVENTION] Power request could not be set: {Marshal.GetLastWin32Error()}");
                // Closes the created handle so it does not stay open when setting the request
                // fails.
                CloseHandle(request);
                return false;
            }

            _request = request;
            return true;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            Console.WriteLine("[SLEEP_PREVENTION] Power requests are not available: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reached only from the first Dispose of an active lease.
    /// </summary>
    private static void Release()
    {
        lock (Gate)
        {
            if (_holders == 0)
                return;

            _holders--;
            // Other holders still need the request, or there is no handle to clear.
            if (_holders > 0 || _request == IntPtr.Zero)
                return;

            try
            {
                PowerClearRequest(_request, PowerRequestType.PowerRequestSystemRequired);
                CloseHandle(_request);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SLEEP_PREVENTION] Power request could not be released: " + ex.Message);
            }
            finally
            {
                // Cleared even if clearing or closing threw, so the next first Acquire creates a
                // fresh request.
                _request = IntPtr.Zero;
            }
        }
    }

    private sealed class Lease : IDisposable
    {
        private int _active;

        internal Lease(bool active)
        {
            _active = active ? 1 : 0;
        }

        public void Dispose()
        {
            // Exchange returns 1 only for the first Dispose of an active lease, so repeated
            // Dispose calls never decrement the count twice.
            if (Interlocked.Exchange(ref _active, 0) == 1)
                Release();
        }
    }
}
