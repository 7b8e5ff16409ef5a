using System;
using System.Collections.Generic;
using System.Linq;
using AlteRio.Downloads;

namespace SoltaLor.Services;

/// <summary>
/// Remembers which metadata mirrors stayed silent lately, so the next request asks a mirror that
/// answered first. A silent mark expires after SilentPenaltyWindow; an answer clears it at once.
/// </summary>
internal sealed class MetadataProviderHealth
{
    private static readonly TimeSpan SilentPenaltyWindow = TimeSpan.FromMinutes(10);

    private readonly Func<DateTime> _utcNow;
    private readonly Dictionary<DownloadProvider, (int Count, DateTime LastUtc)> _silent = new();
    private readonly object _gate = new();

    internal MetadataProviderHealth(Func<DateTime>? utcNow)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Mirrors without a recent silence keep their order and come first; silent mirrors follow,
    /// fewest silences first.
    /// </summary>
    internal IReadOnlyList<DownloadRequestCandidate> Order(IReadOnlyList<DownloadRequestCandidate> candidates)
    {
        if (candidates == null || candidates.Count < 2)
        {
            return candidates ?? Array.Empty<DownloadRequestCandidate>();
        }

        lock (_gate)
        {
            DateTime now = _utcNow();
            return candidates
                .Select((candidate, index) => (candidate, index, penalty: GetPenaltyLocked(candidate.Mirror.Provider, now)))
                .OrderBy(entry => entry.penalty)
                .ThenBy(entry => entry.index)
                .Select(entry => entry.candidate)
                .ToArray();
        }
    }

    internal void RecordAnswer(DownloadProvider provider)
    {
        lock (_gate)
        {
            _silent.Remove(provider);
        }
    }

    internal void RecordNoAnswer(DownloadProvider provider)
    {
        lock (_gate)
        {
            DateTime now = _utcNow();
            int count = GetPenaltyLocked(provider, now);
            _silent[provider] = (count + 1, now);
        }

        Console.WriteLine($"[PatchUrl] Metadata mirror {provider} did not answer; it is asked later for a while.");
    }

    private int GetPenaltyLocked(DownloadProvider provider, DateTime now)
    {
        if (!_silent.TryGetValue(provider, out var state))
        {
            return 0;
        }

        if (now - state.LastUtc > SilentPenaltyWindow)
        {
            _silent.Remove(provider);
            return 0;
        }

        return state.Count;
    }
}
