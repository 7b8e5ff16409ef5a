/*
 * Turns a running byte total into a smoothed download rate and a stable remaining-time figure. The
 * caller adds bytes with RecordBytes and polls GetEstimate. Sampling happens lazily inside
 * GetEstimate, so samples exist only at the times it is called. Pause and Resume shift the stored
 * timestamps so paused time is not counted, InvalidateRate drops rate history but keeps the byte
 * total, and Reset starts over. DownloadRateEstimate is the immutable result handed back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SoltaLor.Services
{
    //Smooths download speed and ETA: samples are taken at most once a second
    //and kept for a 20-second sliding window; a 5-second window gives a
    //provisional rate until at least 9 samples and 8 s of transfer exist.
    //After that the rate is EMA-smoothed with a 2.5 s time constant when it
    //falls and 12 s when it rises. The ETA is snapped to a coarse grid, and a
    //changed value is published only after several confirmations (more for
    //decreases than increases) and at least 10 s after the last publish.
    internal readonly struct DownloadRateEstimate
    {
        public DownloadRateEstimate(long bytesPerSecond, long estimatedSecondsRemaining)
        {
            // Negative inputs clamp to 0, so default means no estimate.
            BytesPerSecond = Math.Max(0, bytesPerSecond);
            EstimatedSecondsRemaining = Math.Max(0, estimatedSecondsRemaining);
        }

        public long BytesPerSecond { get; }

        public long EstimatedSecondsRemaining { get; }

        /// <summary>
        /// GetEstimate can return a provisional rate before any ETA is published. IsReady stays
        /// false until both values are positive.
        /// </summary>
        public bool IsReady => BytesPerSecond > 0 && EstimatedSecondsRemaining > 0;
    }

    internal sealed class DownloadRateEstimator
    {
        private const double SlidingWindowSeconds = 20d;
        private const double ShortWindowSeconds = 5d;
        private const double MinimumWarmupSeconds = 8d;
        private const double RateRefreshSeconds = 1d;
        private const double EtaPublishIntervalSeconds = 10d;
        private const double SlowdownEmaTimeConstantSeconds = 2.5d;
        private const double SpeedupEmaTimeConstantSeconds = 12d;
        /// <summary>
        /// Counting the seed sample, nine samples means at least eight one-second refreshes have
        /// run.
        /// </summary>
        private const int MinimumSampleCount = 9;
        private const int EtaIncreaseConfirmationCount = 3;
        private const int EtaDecreaseConfirmationCount = 6;

        private readonly struct RateSample
        {
            public RateSample(long timestamp, long totalBytes)
            {
                Timestamp = timestamp;
                TotalBytes = totalBytes;
            }

            public long Timestamp { get; }

            public long TotalBytes { get; }
        }

        /// <summary>
        /// The clock and its ticks per second come from the internal constructor. The public
        /// constructor uses Stopwatch.
        /// </summary>
        private readonly Func<long> _timestampProvider;
        private readonly long _timestampFrequency;
        /// <summary>
        /// Pairs of timestamp and cumulative bytes. There is always at least one sample, seeded by
        /// Reset and by InvalidateRate.
        /// </summary>
        private readonly List<RateSample> _samples = new List<RateSample>(24);
        private long _totalBytes;
        private long _lastRateSampleTimestamp;
        /// <summary>
        /// A value of 0 means not set yet. Resume leaves such values at 0.
        /// </summary>
        private long _lastRateUpdateTimestamp;
        private double _smoothedBytesPerSecond;
        private long _currentBytesPerSecond;
        private long _provisionalBytesPerSecond;
        private long _publishedEtaSeconds;
        private long _pendingEtaSeconds;
        private int _pendingEtaConfirmations;
        private long _lastEtaPublishTimestamp;
        private bool _isPaused;
        private long _pausedAtTimestamp;

        public DownloadRateEstimator()
            : this(Stopwatch.GetTimestamp, Stopwatch.Frequency)
        {
        }

        internal DownloadRateEstimator(
            Func<long> timestampProvider,
            long timestampFrequency)
        {
            _timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
            if (timestampFrequency <= 0)
                throw new ArgumentOutOfRangeException(nameof(timestampFrequency));

            _timestampFrequency = timestampFrequency;
            Reset();
        }

        public void Reset()
        {
            long now = _timestampProvider();
            _samples.Clear();
            // The seed sample at 0 bytes is the baseline the first rate is measured from.
            _samples.Add(new RateSample(now, 0));
            _totalBytes = 0;
            _lastRateSampleTimestamp = now;
            _lastRateUpdateTimestamp = 0;
            _smoothedBytesPerSecond = 0d;
            _currentBytesPerSecond = 0;
            _provisionalBytesPerSecond = 0;
            _publishedEtaSeconds = 0;
            _pendingEtaSeconds = 0;
            _pendingEtaConfirmations = 0;
            _lastEtaPublishTimestamp = 0;
            _isPaused = false;
            _pausedAtTimestamp = 0;
        }

        public void Pause()
        {
            if (_isPaused)
                return;

            _isPaused = true;
            _pausedAtTimestamp = _timestampProvider();
        }

        public void Resume()
        {
            if (!_isPaused)
                return;

            long now = _timestampProvider();
            // For example, after a 30 s pause every stored timestamp moves 30 s later, so the
            // interval spanning the pause covers only active time.
            long pausedTicks = Math.Max(0L, now - _pausedAtTimestamp);
            if (pausedTicks > 0)
            {
                for (int i = 0; i < _samples.Count; i++)
                {
                    RateSample sample = _samples[i];
                    _samples[i] = new RateSample(
                        AddTicksWithoutOverflow(sample.Timestamp, pausedTicks),
                        sample.TotalBytes);
                }

                _lastRateSampleTimestamp = AddTicksWithoutOverflow(_lastRateSampleTimestamp, pausedTicks);
                // Zero means not set and must stay zero rather than be shifted.
                if (_lastRateUpdateTimestamp > 0)
                    _lastRateUpdateTimestamp = AddTicksWithoutOverflow(_lastRateUpdateTimestamp, pausedTicks);
                if (_lastEtaPublishTimestamp > 0)
                    _lastEtaPublishTimestamp = AddTicksWithoutOverflow(_lastEtaPublishTimestamp, pausedTicks);
            }

            _isPaused = false;
            _pausedAtTimestamp = 0;
        }

        //Keep proven byte progress, but discard the speed observations
        //that came before this point.
        public void InvalidateRate()
        {
            // While paused, the new baseline is the pause instant, which Resume then shifts like
            // any other sample.
            long now = _isPaused ? _pausedAtTimestamp : _timestampProvider();
            _samples.Clear();
            _samples.Add(new RateSample(now, _totalBytes));
            _lastRateSampleTimestamp = now;
            _lastRateUpdateTimestamp = 0;
            _smoothedBytesPerSecond = 0d;
            _currentBytesPerSecond = 0;
            _provisionalBytesPerSecond = 0;
            // The published ETA and its publish time are kept, so the displayed value holds while
            // the rate warms up again.
            _pendingEtaSeconds = 0;
            _pendingEtaConfirmations = 0;
        }

        public void RecordBytes(long bytes)
        {
            if (bytes <= 0)
                return;

            // Saturates at long.MaxValue instead of wrapping.
            _totalBytes = bytes > long.MaxValue - _totalBytes
                ? long.MaxValue
                : _totalBytes + bytes;
        }

        public DownloadRateEstimate GetEstimate(long remainingBytes)
        {
            // With nothing left, the result is a zero rate and a zero ETA.
            if (remainingBytes <= 0)
                return default;

            long now = _isPaused ? _pausedAtTimestamp : _timestampProvider();
            // While paused, no sample is taken and the last values are returned unchanged.
            // Otherwise a sample is taken at most once per second.
            if (!_isPaused && ElapsedSeconds(_lastRateSampleTimestamp, now) >= RateRefreshSeconds)
                RefreshRate(now, remainingBytes);

            // The smoothed rate is used once warm-up has produced one. Until then, the
            // short-window provisional rate is returned.
            long rate = _currentBytesPerSecond > 0
                ? _currentBytesPerSecond
                : _provisionalBytesPerSecond;
            if (_publishedEtaSeconds <= 0 && rate <= 0)
                return default;

            return new DownloadRateEstimate(rate, _publishedEtaSeconds);
        }

        private void RefreshRate(long now, long remainingBytes)
        {
            _samples.Add(new RateSample(now, _totalBytes));
            _lastRateSampleTimestamp = now;
            TrimSlidingWindow(now);

            // The provisional rate is bytes over roughly the last 5 s, covering at least one
            // interval. Any usable rate rounds to at least 1 B/s.
            RateSample shortOldest = GetShortWindowOldestSample(now);
            double shortElapsed = ElapsedSeconds(shortOldest.Timestamp, now);
            long shortBytes = Math.Max(0, _totalBytes - shortOldest.TotalBytes);
            double shortRate = shortElapsed > 0
                ? shortBytes / shortElapsed
                : 0d;
            _provisionalBytesPerSecond = IsUsableRate(shortRate)
                ? Math.Max(1L, (long)Math.Round(shortRate))
                : 0L;

            RateSample oldest = _samples[0];
            double elapsed = ElapsedSeconds(oldest.Timestamp, now);
            long bytes = Math.Max(0, _totalBytes - oldest.TotalBytes);
            // Warm-up gate: until enough samples and seconds exist, only the provisional rate
            // changes. Once a smoothed rate exists, a window with no bytes still updates it,
            // letting it decay toward 0.
            if (_samples.Count < MinimumSampleCount
                || elapsed < MinimumWarmupSeconds
                || (bytes <= 0 && _smoothedBytesPerSecond <= 0d))
            {
                return;
            }

            // windowedRate spans the whole trimmed window of about 20 s. crossRate spans the same
            // short window as the provisional rate.
            double windowedRate = bytes / elapsed;
            RateSample cross = GetShortWindowOldestSample(now);
            double crossElapsed = ElapsedSeconds(cross.Timestamp, now);
            long crossBytes = Math.Max(0, _totalBytes - cross.TotalBytes);
            double crossRate = crossElapsed > 0 ? crossBytes / crossElapsed : 0d;
            // The first smoothed value requires both rates to be positive and finite.
            if (_smoothedBytesPerSecond <= 0d
                && (!IsUsableRate(windowedRate) || !IsUsableRate(crossRate)))
                return;

            if (_lastRateUpdateTimestamp == 0 || _smoothedBytesPerSecond <= 0d)
            {
                _smoothedBytesPerSecond = crossRate;
            }
            else
            {
                // Steps shorter than 1 s count as 1 s.
                double updateElapsed = Math.Max(1d, ElapsedSeconds(_lastRateUpdateTimestamp, now));
                // A falling speed is followed quickly toward the short-window rate. A rising speed
                // is followed slowly toward a 3:1 blend of the long and short rates.
                bool falling = crossRate < _smoothedBytesPerSecond;
                double crossWeight = windowedRate * 0.75d + crossRate * 0.25d;
                double target = falling ? crossRate : crossWeight;
                double timeConstantSeconds = falling
                    ? SlowdownEmaTimeConstantSeconds
                    : SpeedupEmaTimeConstantSeconds;
                // With a 1 s step, blend is about 0.33 when falling and about 0.08 when rising.
                // For example, smoothed 1,000,000 with crossRate 500,000 moves to about 835,150.
                double blend = 1d - Math.Exp(-updateElapsed / timeConstantSeconds);
                _smoothedBytesPerSecond += blend * (target - _smoothedBytesPerSecond);
            }

            _lastRateUpdateTimestamp = now;
            _currentBytesPerSecond = Math.Max(
                1L,
                (long)Math.Round(_smoothedBytesPerSecond));

            // The ETA rounds up to whole seconds and is at least 1. For example, 300,000,000 bytes
            // left at 1,000,000 B/s gives 300 s, which quantizes to 300.
            double rawSeconds = Math.Ceiling(
                (double)remainingBytes / _currentBytesPerSecond);
            long candidateEtaSeconds = rawSeconds >= long.MaxValue
                ? long.MaxValue
                : Math.Max(1L, (long)rawSeconds);
            StabilizeEta(QuantizeEtaSeconds(candidateEtaSeconds), now);
        }

        internal static long QuantizeEtaSeconds(long totalSeconds)
        {
            // Any time under a minute maps to the single value 59.
            if (totalSeconds <= 0)
                return 0L;
            if (totalSeconds < 60L)
                return 59L;
            // Rounds to the nearest minute up to 900 s: 89 becomes 60 and 90 becomes 120. Beyond
            // that, 1,000 becomes 960 on the two-minute grid.
            if (totalSeconds <= 900L)
                return RoundToNearest(totalSeconds, 60L);
            if (totalSeconds <= 1800L)
                return RoundToNearest(totalSeconds, 120L);
            if (totalSeconds <= 7200L)
                return RoundToNearest(totalSeconds, 300L);

            return RoundToNearest(totalSeconds, 600L);
        }

        private void StabilizeEta(long candidateEtaSeconds, long now)
        {
            if (candidateEtaSeconds <= 0)
                return;

            // The first candidate is published immediately, with no confirmation and no interval
            // wait.
            if (_publishedEtaSeconds <= 0)
            {
                PublishEta(candidateEtaSeconds, now);
                return;
            }

            // A candidate matching the published value cancels any pending change.
            if (candidateEtaSeconds == _publishedEtaSeconds)
            {
                _pendingEtaSeconds = 0;
                _pendingEtaConfirmations = 0;
                return;
            }

            long delta = Math.Abs(candidateEtaSeconds - _publishedEtaSeconds);
            bool increasing = candidateEtaSeconds > _publishedEtaSeconds;
            // A change is large when it is at least 120 s or 35% of the published ETA. For
            // example, from 600 s a candidate of 840 (delta 240, threshold max(120, 210)) is a
            // large increase needing 2 confirmations.
            double largeChange = Math.Max(
                DownloadRateEstimator.EtaDecreaseConfirmationCount * 20d,
                _publishedEtaSeconds * 0.35d);
            // Increases need fewer confirmations than decreases (2 or 3 versus 4 or 6), so a
            // longer ETA appears sooner than a shorter one.
            int requiredConfirmations = increasing
                ? delta >= largeChange
                    ? 2
                    : DownloadRateEstimator.EtaIncreaseConfirmationCount
                : delta >= largeChange
                    ? 4
                    : DownloadRateEstimator.EtaDecreaseConfirmationCount;

            // Confirmations count consecutive refreshes that produce the same candidate. A
            // different candidate restarts the count at 1.
            if (_pendingEtaSeconds == candidateEtaSeconds)
                _pendingEtaConfirmations++;
            else
            {
                _pendingEtaSeconds = candidateEtaSeconds;
                _pendingEtaConfirmations = 1;
            }

            // Even once confirmed, publishing waits until 10 s after the previous publish, and the
            // count keeps growing meanwhile.
            if (_pendingEtaConfirmations >= requiredConfirmations
                && ElapsedSeconds(_lastEtaPublishTimestamp, now) >= EtaPublishIntervalSeconds)
            {
                PublishEta(candidateEtaSeconds, now);
            }
        }

        private void PublishEta(long etaSeconds, long now)
        {
            _publishedEtaSeconds = etaSeconds;
            _pendingEtaSeconds = 0;
            _pendingEtaConfirmations = 0;
            _lastEtaPublishTimestamp = now;
        }

        private void TrimSlidingWindow(long now)
        {
            // Drops the oldest sample only while the next one is itself at least 20 s old, so the
            // kept span reaches back at least 20 s when history allows, and two samples always
            // remain. For example, with a sample each second and now at 26, trimming stops with
            // the oldest sample at 6.
            while (_samples.Count > 2
                && ElapsedSeconds(_samples[1].Timestamp, now) >= SlidingWindowSeconds)
            {
                _samples.RemoveAt(0);
            }
        }

        private RateSample GetShortWindowOldestSample(long now)
        {
            // Starts at the sample before the one just added, so the result is never the current
            // sample, even when that previous sample is older than 5 s. This needs at least two
            // samples, which RefreshRate guarantees by adding one first.
            RateSample result = _samples[_samples.Count - 2];
            for (int i = _samples.Count - 2; i >= 0; i--)
            {
                RateSample candidate = _samples[i];
                if (ElapsedSeconds(candidate.Timestamp, now) > ShortWindowSeconds)
                    break;
                result = candidate;
            }

            return result;
        }

        private static bool IsUsableRate(double bytesPerSecond)
        {
            return bytesPerSecond > 0d
                && !double.IsNaN(bytesPerSecond)
                && !double.IsInfinity(bytesPerSecond);
        }

        private double ElapsedSeconds(long startedAt, long endedAt)
        {
            // Zero or reversed intervals give 0, which callers treat as no rate instead of
            // dividing by zero.
            if (endedAt <= startedAt)
                return 0d;

            return (endedAt - startedAt) / (double)_timestampFrequency;
        }

        private static long RoundToNearest(long value, long interval)
        {
            long quotient = value / interval;
            long remainder = value % interval;
            long lower = quotient * interval;
            // Halves round up: with interval 60, a remainder of 30 rounds up and 29 rounds down.
            // When the next multiple would overflow, the lower one is kept.
            if (remainder < (interval + 1) / 2 || quotient >= long.MaxValue / interval)
                return lower;

            return (quotient + 1) * interval;
        }

        private static long AddTicksWithoutOverflow(long timestamp, long ticks)
        {
            // Saturates at long.MaxValue rather than wrapping.
            return timestamp <= long.MaxValue - ticks
                ? timestamp + ticks
                : long.MaxValue;
        }
    }
}
