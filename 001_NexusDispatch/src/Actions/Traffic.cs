/*
 * Entry points for traffic control commands. Control forwards to Slow; Slow and Stop start
 * TrafficHandler in slow or full-stop mode once the speed gate passes; Clear ends it. Failures in
 * Start are logged, not rethrown.
 */
using System;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Actions
{
    public static class Traffic
    {
        public static void Control()
        {
            Slow();
        }

        public static void Slow()
        {
            // When the gate blocks, the player sees a subtitle and nothing starts.
            if (PlayerIsMovingFast()) return;

            try
            {
                TrafficHandler.Start(stop: false);
            }
            catch (Exception e)
            {
                Logging.Error($"Traffic.Slow failed: {e.Message}", "Traffic", e);
            }
        }

        public static void Stop()
        {
            if (PlayerIsMovingFast()) return;

            try
            {
                TrafficHandler.Start(stop: true);
            }
            catch (Exception e)
            {
                Logging.Error($"Traffic.Stop failed: {e.Message}", "Traffic", e);
            }
        }

        public static void Clear()
        {
            TrafficHandler.Stop(true, true);
        }

        // Speed gate — traffic control is blocked while the player's vehicle moves faster than 5 m/s.
        private static bool PlayerIsMovingFast()
        {
            var veh = Game.LocalPlayer.Character.CurrentVehicle;
            // 5 m/s is 18 km/h. On foot, CurrentVehicle is null, so the gate never blocks.
            if (veh != null && veh.Exists() && veh.Speed > 5f)
            {
                Game.DisplaySubtitle("You cannot issue traffic control while moving that fast.");
                Logging.Warning($"traffic control blocked - player moving at {veh.Speed} m/s", "Traffic");
                return true;
            }

            return false;
        }
    }
}
