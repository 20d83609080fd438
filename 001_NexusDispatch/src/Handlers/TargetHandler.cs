/*
 * Tracks the vehicle treated as the current target. Update picks the pulled-over suspect's vehicle
 * during a traffic stop, or otherwise the vehicle from Vehicles.GetTargetVehicle, and announces a
 * valid one through the target-change event.
 */
using System;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    internal static class TargetHandler
    {
        /// <summary>
        /// Set to true only by Update, and only after a valid vehicle was found.
        /// </summary>
        public static bool HasTarget = false;

        private static Vehicle Vehicle = null;

        /// <summary>
        /// Guards the reads and writes done by GetVehicle and SetVehicle.
        /// </summary>
        private static readonly object VehicleLock = new object();

        public static Vehicle GetVehicle()
        {
            lock (VehicleLock)
            {
                return Vehicle;
            }
        }

        public static void SetVehicle(Vehicle vehicle)
        {
            lock (VehicleLock)
            {
                Vehicle = vehicle;
            }
        }

        public static void Update()
        {
            Logging.Debug("updating target", nameof(TargetHandler));

            // Both values are cleared first, so a lookup that finds nothing or throws leaves no
            // target.
            Vehicle = null;
            HasTarget = false;

            try
            {
                var pulloverHandle = Functions.GetCurrentPullover();
                // While a pullover is active its suspect decides the target; if the suspect is
                // invalid or not in a vehicle there is no target, and GetTargetVehicle is not
                // tried.
                if (pulloverHandle != null)
                {
                    var suspect = Functions.GetPulloverSuspect(pulloverHandle);
                    if (suspect != null && suspect.IsValid())
                    {
                        var veh = suspect.CurrentVehicle;
                        if (veh != null)
                        {
                            Vehicle = veh;
                        }
                    }
                }
                else
                {
                    Vehicle = Vehicles.GetTargetVehicle();
                }

                if (Vehicle != null && Vehicle.IsValid())
                {
                    Logging.Debug("new target: " + Vehicle.LicensePlate, nameof(TargetHandler));
                    HasTarget = true;
                    API.Events.FireTargetChangeEvent(Vehicle);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("handled exception: " + ex.Message, nameof(TargetHandler));
            }
        }
    }
}
