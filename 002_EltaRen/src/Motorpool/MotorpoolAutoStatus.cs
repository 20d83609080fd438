using EltaRen.Core;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Pure state-machine that turns an observed vehicle condition into
    /// the auto-applied motorpool status. Sets the vehicle to
    /// <see cref="MotorpoolStatus.Destroyed"/> when the engine is
    /// dead, or to <see cref="MotorpoolStatus.Maintenance"/> when
    /// damage drops engine or bodywork under a configurable
    /// threshold.
    ///
    /// Why static + no DI: easy to unit-test against fabricated
    /// snapshots without dragging the whole fleet pipeline along.
    /// Returns the new status + a human-readable reason. Caller decides
    /// whether to apply.
    /// </summary>
    internal static class MotorpoolAutoStatus
    {
        /// <summary>
        /// Returns the status to apply and a reason. An empty reason means nothing changed.
        /// Destroyed is checked before Maintenance, so a dead engine always wins over the damage
        /// threshold.
        /// </summary>
        public static (MotorpoolStatus NewStatus, string Reason) Evaluate(
             MotorpoolStatus currentStatus,
             MotorpoolVehicleStateSnapshot snap,
             UserSettings us)
        {
            // Missing input leaves the status as it is, with an empty reason.
            if (snap == null || us == null)
                return (currentStatus, "");

            // Engine health at or below 0.5 reads as mechanically dead.
            // A user that prefers no auto-flip can disable
            // MotorpoolAutoDestroy.
            if (us.MotorpoolAutoDestroy && snap.EngineHealth <= 0.5f)
                return (MotorpoolStatus.Destroyed,
                        "Engine HP zeroed — auto-flipped to Destroyed.");

            // Damage threshold flips to Maintenance. Compares
            // BodyHealth and EngineHealth both — a vehicle with a fine
            // body but a half-gone engine still needs shop time.
            if (us.MotorpoolAutoMaintenance)
            {
                // Converts the percentage setting to the 0–1000 health scale. For example, 40%
                // gives 400 units, so an engine at 399 or a body at 399 trips Maintenance.
                double thresholdUnits = us.MotorpoolMaintenanceThresholdPct / 100.0 * 1000.0;
                if (snap.EngineHealth < thresholdUnits
                    || snap.BodyHealth < thresholdUnits)
                {
                    return (MotorpoolStatus.Maintenance,
                            $"Damage below {us.MotorpoolMaintenanceThresholdPct:F0}% threshold — auto-flipped to Maintenance.");
                }
            }

            // The vehicle is healthy enough, or both auto rules are off. Keep the current status.
            return (currentStatus, "");
        }
    }
}
