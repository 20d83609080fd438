using System;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Cheap publish-on-change tracker for "is the player on foot or driving".
    /// Polls 2 Hz and publishes via StanceChanged when the value transitions.
    /// </summary>
    internal static class PlayerStanceTracker
    {
        /// <summary>
        /// 500 ms between polls gives the 2 Hz rate, so a stance change can reach subscribers up to
        /// half a second late.
        /// </summary>
        private const int PollIntervalMs = 500;

        private static GameFiber _fiber;
        /// <summary>
        /// Volatile because Stop may run off the polling fiber; the loop must see the cleared flag
        /// on its next check.
        /// </summary>
        private static volatile bool _running;

        /// <summary>True when local player ped exists and isn't in a vehicle.</summary>
        public static bool IsOnFoot { get; private set; }

        /// <summary>Publishes on false ↔ true transition of <see cref="IsOnFoot"/>.</summary>
        public static event Action StanceChanged;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.PlayerStanceTracker");
            Core.Log.Info("PlayerStanceTracker: started.");
        }

        public static void Stop()
        {
            // Stop only clears the flag; the fiber exits after its current sleep, so one more tick
            // can still run and publish.
            _running = false;
            _fiber = null;
            Core.Log.Info("PlayerStanceTracker: stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    Core.Log.Warn("PlayerStanceTracker tick threw: " + ex.Message);
                }
                GameFiber.Sleep(PollIntervalMs);
            }
        }

        private static void Tick()
        {
            bool now = ComputeOnFoot();
            // Only a change is published, so subscribers never get repeated events for the same
            // stance.
            if (now == IsOnFoot) return;

            IsOnFoot = now;
            // A throwing subscriber is logged and swallowed here; IsOnFoot is already updated, so
            // the change is not retried on the next tick.
            try { StanceChanged?.Invoke(); }
            catch (Exception ex)
            {
                Core.Log.Warn("PlayerStanceTracker subscriber threw: " + ex.Message);
            }
        }

        private static bool ComputeOnFoot()
        {
            // Conservative default on any exception: treat player as
            // in-vehicle so we don't accidentally flip and then flip back.
            try
            {
                Ped ped = Game.LocalPlayer?.Character;
                // A missing or despawned ped counts as not on foot, matching the conservative
                // default.
                if (ped == null) return false;
                if (!ped.Exists()) return false;
                return !ped.IsInAnyVehicle(false);
            }
            catch
            {
                return false;
            }
        }
    }
}
