/*
 * Steers the driver of a vehicle pulled over under LSPDFR to a planned roadside stop, polled from
 * a loop rather than driven by events. Each tick checks the user setting and the pullover status.
 * On the first tick of a pullover it picks the suspect, plans a stop point 70 m ahead and sends
 * the driver toward it. It then switches to a park task within 8 m and turns on hazards once the
 * car is nearly still. All progress lives in static fields, and ClearStopState resets them
 * whenever the setting, the pullover or the actors drop away; Start itself only writes a log line.
 */
using System;
using Rage;
using EltaRen.Core;

namespace EltaRen.Integration
{
    /// <summary>
    /// Traffic-stop helper for LSPDFR pullovers. <see cref="Start"/> leaves it
    /// disabled so LSPDFR's vanilla pullover behaviour stays in effect;
    /// <see cref="Stop"/> clears any stop state.
    /// </summary>
    internal static class TrafficStopAssist
    {
        /// <summary>
        /// Poll period, and also the width of the window used to throttle tick warnings.
        /// </summary>
        private const int   PollIntervalMs           = 250;
        /// <summary>
        /// Forward distance from the suspect's position used to seed the stop point.
        /// </summary>
        private const float TargetDistanceMeters     = 70f;
        private const float CruiseSpeedMps           = 11f;
        /// <summary>
        /// Distance at which the drive task is replaced by a park task.
        /// </summary>
        private const float ParkSwitchDistanceMeters = 8f;
        /// <summary>
        /// Below this speed the vehicle counts as parked, which lets the hazards come on.
        /// </summary>
        private const float ParkedSpeedMps           = 1f;
        private const int   DrivingFlagsCalm         = 786603;

        private static GameFiber     _fiber;
        /// <summary>
        /// Volatile so that a write from Stop is seen by the loop's next check.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Edge flag: false-to-true marks the first tick of a pullover, and planning runs only
        /// then.
        /// </summary>
        private static bool          _wasPullingOver;
        private static Vehicle       _activeVehicle;
        private static Ped           _activeDriver;
        private static Vector3       _stopTargetPos;
        private static bool          _stopTargetValid;
        private static bool          _switchedToPark;
        private static bool          _hazardsOn;

        public static void Start()
        {
            Log.Info("TrafficStopAssist: disabled — LSPDFR vanilla pullover behavior in effect.");
        }

        /// <summary>
        /// Clearing _running ends the loop after its current sleep; the fiber reference is dropped
        /// without being aborted.
        /// </summary>
        public static void Stop()
        {
            _running      = false;
            _fiber        = null;
            ClearStopState();
            Log.Info("TrafficStopAssist: stopped.");
        }

        // ------------------------------------------------------------ loop
        private static void PollLoop()
        {
            while (_running)
            {
                try   { Tick(); }
                catch (Exception tex)
                {
                    // Limits tick warnings to about one per 10 s: a throw at TickCount 20,100
                    // gives a remainder of 100 < 250 and is logged, while one at 20,400 is not.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                        Log.Warn($"TrafficStopAssist.Tick: {tex.GetType().Name}: {tex.Message}");
                }
                try { GameFiber.Sleep(PollIntervalMs); } catch { }
            }
        }

        private static void Tick()
        {
            bool enabled;
            try
            {
                var settings = UserSettingsStore.Snapshot();
                // A null snapshot or a false flag both count as disabled.
                enabled = settings?.TrafficStopAssistEnabled == true;
            }
            catch { enabled = false; }

            if (!enabled)
            {
                if (_wasPullingOver) ClearStopState();
                _wasPullingOver = false;
                return;
            }

            bool pulling;
            try { pulling = LSPD_First_Response.Mod.API.Functions.IsPlayerPerformingPullover(); }
            catch { pulling = false; }

            if (!pulling)
            {
                if (_wasPullingOver) ClearStopState();
                _wasPullingOver = false;
                return;
            }

            // Planning happens once per pullover; if it bails out, _wasPullingOver is still set,
            // so there is no retry until the pullover ends.
            if (!_wasPullingOver)
            {
                ResolveTargetAndPlanStop();
                _wasPullingOver = true;
            }

            // Stays idle when planning found no usable suspect, vehicle or point.
            if (_activeVehicle == null || _activeDriver == null || !_stopTargetValid) return;

            try
            {
                // Releases control if the car is gone, the driver is dead or the driver has left
                // that car.
                if (!_activeVehicle.Exists() || !_activeDriver.Exists() || !_activeDriver.IsAlive ||
                    _activeDriver.CurrentVehicle != _activeVehicle)
                {
                    Log.Info("TrafficStopAssist: target actors no longer valid — releasing control.");
                    ClearStopState();
                    return;
                }
            }
            catch { ClearStopState(); return; }

            // If the position read fails, MaxValue keeps the car in the driving phase.
            float dist = float.MaxValue;
            try { dist = Vector3.Distance(_activeVehicle.Position, _stopTargetPos); } catch { }

            float speed = 0f;
            try { speed = _activeVehicle.Speed; } catch { }

            // While farther than 8 m and not yet parking, the drive task is reissued every tick.
            if (!_switchedToPark && dist > ParkSwitchDistanceMeters)
            {
                IssueDriveToTarget();
                return;
            }

            // The park task is issued exactly once per stop.
            if (!_switchedToPark)
            {
                IssueParkAtTarget();
                _switchedToPark = true;
            }

            // Hazards need parking to have begun and speed under 1 m/s, and they come on once.
            if (_switchedToPark && speed < ParkedSpeedMps && !_hazardsOn)
            {
                ActivateHazards();
                _hazardsOn = true;
                Log.Info("TrafficStopAssist: suspect parked + hazards on. Releasing control to LSPDFR.");
            }
        }

        // --------------------------------------------------------- state machine
        private static void ResolveTargetAndPlanStop()
        {
            try
            {
                var current = LSPD_First_Response.Mod.API.Functions.GetCurrentPullover();
                if (current == null) return;

                var ped = LSPD_First_Response.Mod.API.Functions.GetPulloverSuspect(current);
                if (ped == null || !ped.Exists() || !ped.IsAlive) return;

                Vehicle veh = null;
                try { veh = ped.CurrentVehicle; } catch { }
                if (veh == null || !veh.Exists()) return;

                _activeDriver  = ped;
                _activeVehicle = veh;

                Vector3 fwd     = veh.ForwardVector;
                // Example: a car at (100,200,30) facing +Y gives a target of (100,270,30).
                Vector3 targetR = veh.Position + fwd * TargetDistanceMeters;

                // Ask GTA's road-node lookup for a stop point near the target.
                // Falls back to the raw forward point when no node is found.
                Vector3 stopPoint = Vector3.Zero;
                float   nodeHeading = veh.Heading;
                bool    found;
                try
                {
                    // Returns whether a node was found and writes its position and heading into
                    // the out arguments.
                    found = global::Rage.Native.NativeFunction.Natives
                        .GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<bool>(targetR.X, targetR.Y, targetR.Z,
                            out stopPoint, out nodeHeading,
                            1, 3.0f, 0);
                }
                catch { found = false; }
                // With no node, the raw forward point and the car's own heading are used.
                if (!found) { stopPoint = targetR; nodeHeading = veh.Heading; }

                // These reset the phase flags so a new stop starts in the driving phase.
                _stopTargetPos   = stopPoint;
                _stopTargetValid = true;
                _switchedToPark  = false;
                _hazardsOn       = false;

                // Driver: good ability + low aggressiveness.
                try
                {
                    global::Rage.Native.NativeFunction.Natives
                        .SET_DRIVER_ABILITY(_activeDriver, 1f); // ability = good
                }
                catch { }
                try
                {
                    global::Rage.Native.NativeFunction.Natives
                        .SET_DRIVER_AGGRESSIVENESS(_activeDriver, 0f); // aggressiveness = low
                }
                catch { }

                // nodeHeading is used only in this log line.
                Log.Info($"TrafficStopAssist: planned stop point at " +
                          $"({stopPoint.X:F1},{stopPoint.Y:F1}) heading {nodeHeading:F0}° — " +
                          $"distance {Vector3.Distance(veh.Position, stopPoint):F1}m.");
                IssueDriveToTarget();
            }
            catch (Exception ex)
            {
                Log.Warn("TrafficStopAssist.ResolveTargetAndPlanStop threw — " + ex.Message);
                ClearStopState();
            }
        }

        private static void IssueDriveToTarget()
        {
            try
            {
                // Cruise speed is 11 m/s, about 40 km/h.
                global::Rage.Native.NativeFunction.Natives.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE(
                    _activeDriver, _activeVehicle,
                    _stopTargetPos.X, _stopTargetPos.Y, _stopTargetPos.Z,
                    CruiseSpeedMps, DrivingFlagsCalm, 4.0f);
            }
            catch (Exception ex)
            {
                Log.Warn("TrafficStopAssist.IssueDriveToTarget threw — " + ex.Message);
            }
        }

        private static void IssueParkAtTarget()
        {
            try
            {
                // Parks using the vehicle's current heading, not the node heading.
                global::Rage.Native.NativeFunction.Natives.TASK_VEHICLE_PARK(
                    _activeDriver, _activeVehicle,
                    _stopTargetPos.X, _stopTargetPos.Y, _stopTargetPos.Z,
                    _activeVehicle.Heading, 1, 20.0f, true);
            }
            catch (Exception ex)
            {
                Log.Warn("TrafficStopAssist.IssueParkAtTarget threw — " + ex.Message);
            }
        }

        private static void ActivateHazards()
        {
            try
            {
                // Setting both indicators, 0 and 1, on gives hazard lights.
                global::Rage.Native.NativeFunction.Natives.SET_VEHICLE_INDICATOR_LIGHTS(_activeVehicle, 0, true);
                global::Rage.Native.NativeFunction.Natives.SET_VEHICLE_INDICATOR_LIGHTS(_activeVehicle, 1, true);
            }
            catch (Exception ex)
            {
                Log.Info("TrafficStopAssist.ActivateHazards threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Leaves _wasPullingOver untouched, since Tick manages that flag itself.
        /// </summary>
        private static void ClearStopState()
        {
            _activeVehicle   = null;
            _activeDriver    = null;
            _stopTargetValid = false;
            _switchedToPark  = false;
            _hazardsOn       = false;
        }
    }
}
