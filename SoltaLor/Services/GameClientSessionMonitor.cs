/*
 * Watches game client processes by id, running one unawaited loop per process started by Track.
 * Every two seconds each loop reads the main window title for a bracketed character name. A name
 * change reports the old name removed and the new one detected. When the process is gone, the loop
 * is cancelled or it faults, the session is dropped and the removal and end callbacks fire.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using SoltaLor;

namespace SoltaLor.Services;

/// <summary>
/// Tracks running game client windows and observes the active character.
/// </summary>
public sealed class GameClientSessionMonitor : IDisposable
{
    /// <summary>
    /// Captures the bracketed text at the end of the fixed title, with or without the DEV suffix.
    /// </summary>
    private static readonly Regex CharacterTitlePattern = new(
        @"^Chronicles of Pelvatra(?: DEV)? \[(.+)\]$",
        RegexOptions.Compiled);

    private readonly Func<int, string, Task> _characterDetected;
    private readonly Action<int, string> _characterRemoved;
    private readonly Action<int> _sessionEnded;
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _sessions = new();

    public GameClientSessionMonitor(
        Func<int, string, Task> characterDetected,
        Action<int, string> characterRemoved,
        Action<int> sessionEnded)
    {
        _characterDetected = characterDetected ?? throw new ArgumentNullException(nameof(characterDetected));
        _characterRemoved = characterRemoved ?? throw new ArgumentNullException(nameof(characterRemoved));
        _sessionEnded = sessionEnded ?? throw new ArgumentNullException(nameof(sessionEnded));
    }

    /// <summary>
    /// An id already tracked is ignored and the new source disposed; the loop runs unawaited and
    /// handles its own errors.
    /// </summary>
    public void Track(int processId)
    {
        var cancellation = new CancellationTokenSource();
        if (!_sessions.TryAdd(processId, cancellation))
        {
            cancellation.Dispose();
            return;
        }

        _ = MonitorAsync(processId, cancellation);
    }

    internal static string? GetCharacterName(string? windowTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
            return null;

        var match = CharacterTitlePattern.Match(windowTitle);
        if (!match.Success)
            return null;

        var name = match.Groups[1].Value.Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>
    /// Keeps the current character when the title yields no name, so a title without brackets does
    /// not clear the session.
    /// </summary>
    internal static string? ResolveActiveCharacter(string? currentCharacter, string? detectedCharacter)
    {
        return !string.IsNullOrWhiteSpace(detectedCharacter) ? detectedCharacter : currentCharacter;
    }

    private async Task MonitorAsync(int processId, CancellationTokenSource cancellation)
    {
        string? characterName = null;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Waits before the first check, so no character is reported sooner than two
                // seconds after Track; cancellation throws here and ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellation.Token).ConfigureAwait(false);
                Process process;
                try
                {
                    process = Process.GetProcessById(processId);
                }
                catch (ArgumentException)
                {
                    break;
                }

                using (process)
                {
                    if (process.HasExited)
                        break;

                    var detected = ResolveActiveCharacter(characterName, GetCharacterName(process.MainWindowTitle));
                    // Compared ignoring case, so a title changing from [abc] to [ABC] reports
                    // nothing.
                    if (!string.IsNullOrWhiteSpace(detected) &&
                        !string.Equals(characterName, detected, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(characterName))
                            _characterRemoved(processId, characterName);
                        characterName = detected;
                        await _characterDetected(processId, characterName).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await App.LogErrorAndUpload(ex, "GameClientSessionMonitorException").ConfigureAwait(false);
        }
        finally
        {
            // Removing the id first lets it be tracked again; the last known character is reported
            // removed before sessionEnded fires.
            _sessions.TryRemove(processId, out _);
            if (!string.IsNullOrWhiteSpace(characterName))
                _characterRemoved(processId, characterName);
            cancellation.Dispose();
            _sessionEnded(processId);
        }
    }

    public void Dispose()
    {
        // A loop that ends on its own right after its entry is removed here disposes its source,
        // so Cancel can throw ObjectDisposedException, which is ignored.
        foreach (var id in _sessions.Keys)
        {
            if (_sessions.TryRemove(id, out var cancellation))
            {
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
