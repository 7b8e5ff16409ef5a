using System.Runtime.InteropServices;

namespace SoltaLor.Services;

/// <summary>
/// Finds a question or message box that the patcher shows, so the launcher can bring it to the
/// front and tell the player to answer it. Windows only: elsewhere no prompt is ever found.
/// </summary>
internal static class PatcherPromptWatcher
{
    private const string DialogClassName = "#32770";

    internal sealed class PatcherPrompt
    {
        public PatcherPrompt(IntPtr handle, string summary)
        {
            Handle = handle;
            Summary = summary;
        }

        public IntPtr Handle { get; }
        public string Summary { get; }
    }

    internal static PatcherPrompt? FindPrompt(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        PatcherPrompt? found = null;
        try
        {
            EnumWindows((handle, _) =>
            {
                GetWindowThreadProcessId(handle, out uint owner);
                if (owner != (uint)processId || !IsWindowVisible(handle) || GameClientStartWatcher.SystemStartedGameClient.ReadClassName(handle) != DialogClassName)
                {
                    return true;
                }

                var texts = new List<string> { GameClientStartWatcher.SystemStartedGameClient.ReadWindowText(handle) };
                EnumChildWindows(handle, (child, _) =>
                {
                    if (GameClientStartWatcher.SystemStartedGameClient.ReadClassName(child) == "Static")
                    {
                        texts.Add(GameClientStartWatcher.SystemStartedGameClient.ReadWindowText(child));
                    }

                    return true;
                }, IntPtr.Zero);
                found = new PatcherPrompt(handle, string.Join(" | ", texts.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim())));
                return false;
            }, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PatcherPromptWatcher] Could not look for patcher prompts: {ex.Message}");
        }

        return found;
    }

    internal static bool BringToFront(PatcherPrompt prompt)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            ShowWindow(prompt.Handle, ShowWindowRestore);
            return SetForegroundWindow(prompt.Handle);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PatcherPromptWatcher] Could not bring the prompt to the front: {ex.Message}");
            return false;
        }
    }

    private const int ShowWindowRestore = 9;

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);
}
