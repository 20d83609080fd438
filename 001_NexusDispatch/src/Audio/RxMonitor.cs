using System;

namespace NexusDispatch.Audio
{
    /// <summary>
    /// Caches LSPDFR's GetIsAudioEngineBusy() result on the game thread, throttled to
    /// 100ms, then exposes it for any worker-thread caller as a cached volatile read.
    /// </summary>
    internal static class RxMonitor
    {
        private static volatile bool _receiving = false;
        private static int _lastRefreshTick = 0;

        /// <summary>True when LSPDFR's audio engine reports it is currently busy.</summary>
        public static bool IsReceiving => _receiving;

        /// <summary>
        /// Tick refresh — MUST be invoked on the simulation thread. 100ms throttle.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static void RefreshFromGameThread()
        {
            int now = Environment.TickCount;
            // Subtraction keeps the throttle correct when TickCount wraps past int.MaxValue.
            if (now - _lastRefreshTick < 100) return;
            _lastRefreshTick = now;

            try
            {
                _receiving = LSPD_First_Response.Mod.API.Functions.GetIsAudioEngineBusy();
            }
            catch
            {
                // A failed query reads as not receiving rather than leaving the previous value in
                // place.
                _receiving = false;
            }
        }
    }
}
