using System;
using System.Diagnostics;

namespace PellaRen.Common.Utilites
{
    /// <summary>
    /// Provides high resolution time of day measurements by synchronizing an internal <see cref="Stopwatch"/> with <see cref="DateTime.UtcNow"/>.
    /// </summary>
    public class HiResDateTime
    {
        /// <summary>
        /// UtcNow stays within DateTime.UtcNow precision by resyncing with the system clock when
        /// more than 10 seconds have passed since the last sync.
        /// </summary>
        private static DateTime _startTime;
        private static Stopwatch _stopWatch = null;
        private static TimeSpan _maxIdle = TimeSpan.FromSeconds(10);
        readonly static object _locker = new object();

        /// <summary>
        /// Gets the current UTC date and time in high resolution.
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                lock (_locker)
                {
                    // The resync time is compared with the system clock, so a system clock change
                    // is seen within 10 seconds.
                    if ((_stopWatch == null) || (_startTime.Add(_maxIdle) < DateTime.UtcNow))
                    {
                        Reset();
                    }
                    // Between resyncs the result advances by Stopwatch ticks, so values can step
                    // back or forward across a resync.
                    return _startTime.AddTicks(_stopWatch.Elapsed.Ticks);
                }
            }
        }
        
        private static void Reset()
        {
            _startTime = DateTime.UtcNow;
            _stopWatch = Stopwatch.StartNew();
        }
    }
}
