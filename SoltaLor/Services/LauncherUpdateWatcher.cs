namespace SoltaLor.Services;

/// <summary>
/// Checks for a newer launcher now and then while the launcher runs and reports every answered
/// check; a check that reached no server reports nothing.
/// </summary>
internal sealed class LauncherUpdateWatcher : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);

    private readonly Action<LauncherUpdateAvailability> _availabilityChanged;
    private readonly CancellationTokenSource _cancellation = new();

    public LauncherUpdateWatcher(Action<LauncherUpdateAvailability> availabilityChanged)
    {
        _availabilityChanged = availabilityChanged ?? throw new ArgumentNullException(nameof(availabilityChanged));
        // Fire-and-forget. WatchAsync catches its own exceptions.
        _ = WatchAsync(_cancellation.Token);
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        // The start already checked once, so the first check waits a full interval.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(CheckInterval, cancellationToken).ConfigureAwait(false);
                LauncherUpdateAvailability? availability = await LauncherUpdateService.CheckAvailabilityAsync().ConfigureAwait(false);
                if (availability != null && !cancellationToken.IsCancellationRequested)
                {
                    _availabilityChanged(availability);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LAUNCHER_UPDATE] Background update check failed: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
