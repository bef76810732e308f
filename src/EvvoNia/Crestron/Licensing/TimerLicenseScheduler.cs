/*
 * Runs named timers for the licence client over System.Threading.Timer, with at most one per name
 * held in a dictionary under its own lock. Start replaces any timer of that name. A one-shot timer
 * removes itself just before its callback runs, so IsRunning turns false once it fires. Stop and
 * that self-removal both go through Forget.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>ILicenseScheduler over System.Threading.Timer, timers kept by name.</summary>
    public sealed class TimerLicenseScheduler : ILicenseScheduler
    {
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary>Replaces a timer of the same name.</summary>
        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                // Stop takes the lock that this thread already holds, which works because Monitor
                // locks are reentrant.
                Stop(name);
                // The variable is declared before the timer is built so the callback can capture
                // it and hand it to Forget.
                Timer timer = null;
                // The first tick comes one interval after Start. A repeating timer then ticks
                // every interval: with 6 h, at 6 h, 12 h, 18 h.
                timer = new Timer(_ =>
                {
                    // A one-shot timer is no longer running once it fires.
                    if (!repeat)
                        Forget(name, timer);
                    callback();
                }, null, interval, repeat ? interval : Timeout.InfiniteTimeSpan);
                _timers[name] = timer;
            }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                if (_timers.TryGetValue(name, out Timer timer))
                    Forget(name, timer);
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers)
                return _timers.ContainsKey(name);
        }

        public void Dispose()
        {
            lock (_timers)
            {
                foreach (Timer timer in _timers.Values)
                    timer.Dispose();
                _timers.Clear();
            }
        }

        /// <summary>Removes the timer only while it is still the one kept under the name.</summary>
        private void Forget(string name, Timer timer)
        {
            lock (_timers)
            {
                // A late tick from a timer that Start has already replaced finds a different timer
                // here and leaves the new one in place.
                if (_timers.TryGetValue(name, out Timer current) && current == timer)
                {
                    _timers.Remove(name);
                    timer.Dispose();
                }
            }
        }
    }
}
