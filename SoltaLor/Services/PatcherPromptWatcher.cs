using System.Runtime.InteropServices;
// The window readers are the start watcher's.
using Windows = SoltaLor.Services.GameClientStartWatcher.SystemStartedGameClient;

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
            Windows.EnumWindows((handle, _) =>
            {
                Windows.GetWindowThreadProcessId(handle, out uint owner);
                if (owner != (uint)processId || !Windows.IsWindowVisible(handle) || Windows.ReadClassName(handle) != DialogClassName)
                {
                    return true;
                }

                var texts = new List<string> { Windows.ReadWindowText(handle) };
                Windows.EnumChildWindows(handle, (child, _) =>
                {
                    if (Windows.ReadClassName(child) == "Static")
                    {
                        texts.Add(Windows.ReadWindowText(child));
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

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);
}
