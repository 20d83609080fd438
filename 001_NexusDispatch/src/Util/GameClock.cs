/*
 * Caches the in-game clock as a formatted stamp and a tick count that other threads can read
 * without touching the game. The game thread refreshes the cache at most once per second. Until
 * the first successful refresh, both values hold the machine's real time, which the static
 * constructor sets.
 */
using System;
using System.Threading;

namespace NexusDispatch.Util
{
    internal static class GameClock
    {
        private static volatile string _stamp;
        private static long _ticks;
        private static int _lastRefreshTick;

        public static string Stamp => _stamp;

        /// <summary>
        /// Reads the ticks through Interlocked because a 64-bit read is not guaranteed atomic on a
        /// 32-bit process.
        /// </summary>
        public static DateTime Now => new DateTime(Interlocked.Read(ref _ticks));

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static void RefreshFromGameThread()
        {
            var tick = Environment.TickCount;
            // Environment.TickCount wraps around, but the int subtraction wraps the same way, so
            // the one-second gate still holds across the rollover.
            if (tick - _lastRefreshTick < 1000)
            {
                return;
            }

            _lastRefreshTick = tick;
            try
            {
                var now = Rage.World.DateTime;
                _stamp = now.ToString("MM/dd/yy HH:mm");
                // Writes the ticks atomically to pair with the Interlocked.Read in Now.
                Interlocked.Exchange(ref _ticks, now.Ticks);
            }
            catch
            {
                // keep last stamp
            }
        }

        static GameClock()
        {
            _stamp = DateTime.Now.ToString("MM/dd/yy HH:mm");
            _ticks = DateTime.Now.Ticks;
        }
    }
}
