/*
 * Loads a set of items repeatedly until every one reports loaded, waiting between rounds according
 * to a list of delays. It stops when the delays run out or the token is cancelled.
 */
namespace SoltaLor.Services;

internal static class ContentImageRetry
{
    // 15s, 45s, 2min, then 5min for each remaining round.
    internal static readonly TimeSpan[] DefaultDelays =
    {
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(45),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(5),
    };

    internal static async Task LoadUntilCompleteAsync<T>(
        IReadOnlyCollection<T> items,
        Func<T, bool> isLoaded,
        Func<T, Task> loadAsync,
        IReadOnlyList<TimeSpan> delays,
        CancellationToken cancellationToken)
    {
        // Working on a copy lets the pending list shrink without touching the caller's collection.
        var pending = items.ToList();
        var round = 0;

        while (true)
        {
            if (pending.Count > 0)
            {
                // Each round loads every pending item concurrently and ends when all their tasks
                // finish.
                await Task.WhenAll(pending.Select(loadAsync)).ConfigureAwait(false);
            }

            pending = pending.Where(item => !isLoaded(item)).ToList();
            // With the eight default delays there are at most nine load rounds. An empty delay
            // list gives exactly one.
            if (pending.Count == 0 || round >= delays.Count)
            {
                return;
            }

            try
            {
                await Task.Delay(delays[round], cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a wait ends the loop without throwing. Cancellation inside
                // loadAsync is not handled here.
                return;
            }

            round++;
        }
    }
}
