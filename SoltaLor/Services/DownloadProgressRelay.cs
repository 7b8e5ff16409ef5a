/*
 * Forwards download progress (bytes and speed) to a target, coalescing reports when a
 * SynchronizationContext is given. In that case only the latest values are kept and at most one
 * delivery is posted at a time, so a fast producer cannot flood the context's queue. Without a
 * context, the target runs inline on the reporting thread. A target exception raised on the
 * context is captured and rethrown to the producer on its next Report or ThrowIfUpdateFailed call.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace SoltaLor.Services
{
    internal sealed class DownloadProgressRelay
    {
        private readonly SynchronizationContext _context;
        private readonly Action<long, long> _target;
        private readonly object _gate = new object();
        private long _bytes;
        private long _speed;
        private bool _hasPendingReport;
        private bool _deliveryQueued;
        private bool _completed;
        private ExceptionDispatchInfo _targetFailure;

        public DownloadProgressRelay(SynchronizationContext context, Action<long, long> target)
        {
            _context = context;
            _target = target ?? throw new ArgumentNullException(nameof(target));
        }

        public void Report(long bytes, long speed)
        {
            lock (_gate)
            {
                // A captured target failure surfaces here with its original stack trace, before
                // any new values are stored.
                _targetFailure?.Throw();
                if (_completed) return;
                _bytes = bytes;
                _speed = speed;
                _hasPendingReport = true;
                if (_context == null)
                {
                    DeliverPendingReport();
                    return;
                }
                // A post is already outstanding, and it will read these newer values when it runs.
                if (_deliveryQueued) return;
                _deliveryQueued = true;
            }

            // Posted outside the lock. The static lambda avoids a closure by passing the relay as
            // state.
            _context.Post(static state =>
            {
                var relay = (DownloadProgressRelay)state;
                relay.DeliverQueuedReport();
            }, this);
        }

        public void Complete()
        {
            lock (_gate)
            {
                // The final report is delivered on the thread calling Complete, not through the
                // context. Posts that run afterwards find _completed set and do nothing.
                DeliverPendingReport();
                _completed = true;
            }
        }

        public void ThrowIfUpdateFailed()
        {
            lock (_gate)
            {
                _targetFailure?.Throw();
            }
        }

        private void DeliverQueuedReport()
        {
            lock (_gate)
            {
                _deliveryQueued = false;
                DeliverPendingReport();
            }
        }

        private void DeliverPendingReport()
        {
            if (_completed || !_hasPendingReport || _targetFailure != null)
                return;

            _hasPendingReport = false;
            // The target runs while _gate is held. With a context, its exception is stored and no
            // later reports are delivered. Without one, the filter does not match and the
            // exception reaches the caller of Report or Complete directly.
            try
            {
                _target(_bytes, _speed);
            }
            catch (Exception exception) when (_context != null)
            {
                _targetFailure = ExceptionDispatchInfo.Capture(exception);
            }
        }
    }
}
