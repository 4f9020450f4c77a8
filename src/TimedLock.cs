using System;
using System.Threading;

namespace PELDEBEX.Library.CommonLibrary
{
    /// <summary>
    /// Holds an object's monitor for the length of a using block, and waits for it no longer than
    /// a fixed timeout.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly object target;

        private TimedLock(object target)
        {
            this.target = target;
        }

        /// <summary>
        /// Takes the monitor of target. Throws TimeoutException when it is not free in time.
        /// </summary>
        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, Timeout))
            {
                throw new TimeoutException("Timed out waiting for a lock.");
            }

            return new TimedLock(target);
        }

        /// <summary>
        /// Releases the monitor.
        /// </summary>
        public void Dispose()
        {
            Monitor.Exit(target);
        }
    }
}
