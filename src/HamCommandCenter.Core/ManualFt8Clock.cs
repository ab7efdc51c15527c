/*
 * Virtual time that moves only through Advance and AdvanceTo. Each advance swaps in a fresh tick
 * source under the lock and then completes the old one. Each pending Delay wakes, rechecks its
 * deadline against the new time, and waits on the next tick. Tick sources run continuations
 * asynchronously, so a waiter does not run inside the caller of AdvanceTo.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// Manually driven clock: <see cref="AdvanceTo"/> sets UTC and wakes pending <see cref="Delay"/> calls.
    /// </summary>
    public sealed class ManualFt8Clock : IFt8Clock
    {
        private DateTimeOffset _utc;
        private readonly object _gate = new();
        private TaskCompletionSource _tick = NewTick();

        public ManualFt8Clock(DateTimeOffset utc) => _utc = utc.ToUniversalTime();

        public DateTimeOffset UtcNow
        {
            get { lock (_gate) return _utc; }
        }

        public void Advance(TimeSpan delta) => AdvanceTo(UtcNow + delta);

        public void AdvanceTo(DateTimeOffset utc)
        {
            TaskCompletionSource prev;
            lock (_gate)
            {
                _utc = utc.ToUniversalTime();
                prev = _tick;
                // The replacement is installed before the old tick completes, so a waiter that
                // wakes and loops waits on the new tick instead of returning at once.
                _tick = NewTick();
            }

            prev.TrySetResult();
        }

        public async Task Delay(TimeSpan delay, CancellationToken ct)
        {
            if (delay <= TimeSpan.Zero)
                return;

            // The deadline is in virtual time, so the delay ends only after the advances add up to
            // at least the requested span.
            var deadline = UtcNow + delay;
            while (UtcNow < deadline)
            {
                Task wait;
                lock (_gate)
                    wait = _tick.Task;

                try
                {
                    await wait.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (TaskCanceledException)
                {
                    // Ticks are only completed, never cancelled; recheck deadline.
                }
            }
        }

        private static TaskCompletionSource NewTick() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
