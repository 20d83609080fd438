using System;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Shop repair simulation: when a vehicle enters Maintenance, it immediately
    /// schedules a cap-bound, linear-interpolated restoration with a readable ETA.
    /// The repair tracker ticks once per 10s; when ETA elapses, the cosmetic and
    /// resource damage clears back to the budget cap and status flips to Available.
    /// </summary>
    internal static class MotorpoolRepairPlanner
    {
        // Full health value.
        private const float MaxHp = 1000f;

        // ETA bounds.
        private const double MinRepairHours = 8.0;
        private const double MaxRepairHours = 48.0;

        // Damage points restored per hour of shop work.
        private const double WorkHpPerHour = 60.0;

        /// <summary>Repair cap, as a percentage of full health, for a budget tier.</summary>
        public static int CapPercentForBudget(string budgetTier)
        {
            // Any tier other than "low" or "mid", including null, empty or misspelled, gets the
            // full 100% cap.
            switch ((budgetTier ?? "").Trim().ToLowerInvariant())
            {
                case "low": return 60;
                case "mid": return 80;
                default: return 100;
            }
        }

        /// <summary>
        /// Begin a fresh repair cycle for a record. Called when a record transitions
        /// into <see cref="MotorpoolStatus.Maintenance"/>. Locks in the cap based on
        /// the configured budget tier and sets ETA from the live damage severity.
        /// </summary>
        public static void StartRepair(MotorpoolVehicleRecord record, string budgetTier, DateTime nowUtc)
        {
            if (record == null) return;
            // Returns without touching the record only while a cycle is running and its ETA is
            // still ahead; an elapsed or half-stamped cycle is rescheduled from scratch.
            if (record.RepairStartedAtUtc.HasValue && record.RepairEtaUtc.HasValue
                && record.RepairEtaUtc.Value > nowUtc) return; // already in progress

            // With no snapshot, the targets and ETA come from a default snapshot, and Tick later
            // returns false because LastSnapshot is still null.
            var snap = record.LastSnapshot ?? new MotorpoolVehicleStateSnapshot();
            int capPct = CapPercentForBudget(budgetTier);
            float cap = MaxHp * (capPct / 100.0f);

            // Per-axis target: increase but never past the cap. If the unit is below
            // the cap already on some axis, leave those at the snapshot value.
            float targetEng = Math.Max(snap.EngineHealth, Math.Min(cap, MaxHp));
            // Math.Min(cap, MaxHp) is always the cap, since the cap is at most 100% of MaxHp. Each
            // target is therefore max(current, cap), so a unit already above the cap is never
            // lowered.
            float targetBody = Math.Max(snap.BodyHealth, Math.Min(cap, MaxHp));
            float targetTank = Math.Max(snap.TankHealth, Math.Min(cap, MaxHp));

            // Compute hours from total recovered work points (sum of deltas).
            double deltaWork = (targetEng - snap.EngineHealth)
                             + (targetBody - snap.BodyHealth)
                             + (targetTank - snap.TankHealth);
            // Each delta is zero or positive because of the Math.Max above, so this guard only
            // matters if the snapshot holds NaN or odd values.
            if (deltaWork < 0) deltaWork = 0;
            // Example with a "mid" tier (cap 800) and health 500/700/800: deltaWork is 300+100+0 =
            // 400, so 8 + 400/60 ≈ 14.67 h, then ×1.35 ≈ 19.8 h.
            double etaHours = MinRepairHours + (deltaWork / WorkHpPerHour);

            // Tier multiplier: lower-budget shops take longer.
            switch ((budgetTier ?? "").Trim().ToLowerInvariant())
            {
                case "low": etaHours *= 1.75; break;
                case "mid": etaHours *= 1.35; break;
            }
            // The multipliers are above 1, so the lower clamp never applies here. The upper clamp
            // holds any repair to two days, e.g. "low" with 1800 points gives (8+30)×1.75 = 66.5
            // h, clamped to 48 h.
            if (etaHours < MinRepairHours) etaHours = MinRepairHours;
            if (etaHours > MaxRepairHours) etaHours = MaxRepairHours;

            record.RepairStartedAtUtc = nowUtc;
            record.RepairEtaUtc = nowUtc.AddHours(etaHours);
            record.RepairTargetEngineHp = targetEng;
            record.RepairTargetBodyHp = targetBody;
            record.RepairTargetTankHp = targetTank;
            // The cap percentage is locked in at start, so changing the budget mid-repair does not
            // alter this cycle's targets or its history text.
            record.RepairCapPct = capPct;
        }

        /// <summary>Fraction complete in [0,1] for a record currently in repair.</summary>
        public static double Progress(MotorpoolVehicleRecord record, DateTime nowUtc)
        {
            if (record == null || !record.RepairStartedAtUtc.HasValue || !record.RepairEtaUtc.HasValue)
                return 0.0;
            double totalSec = (record.RepairEtaUtc.Value - record.RepairStartedAtUtc.Value).TotalSeconds;
            // A zero-length or inverted window counts as finished immediately rather than dividing
            // by zero.
            if (totalSec <= 0) return 1.0;
            double elapsed = (nowUtc - record.RepairStartedAtUtc.Value).TotalSeconds;
            // If the clock reads earlier than the start stamp, progress stays at 0 instead of
            // going negative.
            if (elapsed <= 0) return 0.0;
            if (elapsed >= totalSec) return 1.0;
            return elapsed / totalSec;
        }

        /// <summary>
        /// Apply one repair tick. Updates <see cref="MotorpoolVehicleRecord.LastSnapshot"/>
        /// health fields with linearly-interpolated values. When progress reaches 1.0,
        /// snapshot is fully restored and cosmetic damage cleared; returns true so
        /// the caller can persist and flip status to Available.
        /// </summary>
        public static bool Tick(MotorpoolVehicleRecord record, DateTime nowUtc)
        {
            if (record?.LastSnapshot == null) return false;
            if (!record.RepairStartedAtUtc.HasValue || !record.RepairEtaUtc.HasValue)
                return false;

            // p is the overall fraction of the whole window. The snapshot already holds the values
            // reached at its capture time, so each tick covers only the share of the remaining work
            // that falls between that time and now, which keeps the restoration linear over the ETA.
            double p = Progress(record, nowUtc);
            var snap = record.LastSnapshot;
            double reached = Progress(record, snap.CapturedAtUtc);
            double step = reached >= 1.0 ? 1.0 : Math.Max(0.0, (p - reached) / (1.0 - reached));

            // Lerp up from the snapshot's current values to the cap-bound target.
            snap.EngineHealth = LerpUp(snap.EngineHealth, record.RepairTargetEngineHp, step);
            snap.BodyHealth   = LerpUp(snap.BodyHealth,   record.RepairTargetBodyHp,   step);
            snap.TankHealth   = LerpUp(snap.TankHealth,   record.RepairTargetTankHp,   step);

            // Dirt washes off as the work progresses.
            snap.DirtLevel = (float)Math.Max(0.0, snap.DirtLevel * (1.0 - step));

            // Oil life climbs toward full as the work progresses.
            snap.OilLifePct = (float)Math.Min(100.0,
                snap.OilLifePct + (100.0 - snap.OilLifePct) * step);
            snap.CapturedAtUtc = nowUtc;

            // Repairs only finish once Progress reaches exactly 1.0, which happens only when the
            // elapsed time reaches the ETA.
            bool done = p >= 1.0;
            if (done)
            {
                RestoreCosmetics(snap);
            }
            return done;
        }

        /// <summary>Clear any cosmetic damage that was holding the unit out of service.</summary>
        public static void RestoreCosmetics(MotorpoolVehicleStateSnapshot snap)
        {
            if (snap == null) return;
            snap.TireBursts?.Clear();
            snap.WindowsSmashed?.Clear();
            snap.DoorsDetached?.Clear();
        }

        /// <summary>Linear interpolation toward a target, never below current.</summary>
        private static float LerpUp(float current, float target, double frac)
        {
            // An axis whose target is at or below current, like a unit above the cap, is left as
            // it is.
            if (target <= current) return current; // never auto-degrade during repair
            float delta = (float)((target - current) * frac);
            float next = current + delta;
            // Guards against float rounding pushing the result below current.
            return next < current ? current : next;
        }

        /// <summary>Clear a record's repair-cycle fields after rehab completes.</summary>
        public static void Clear(MotorpoolVehicleRecord record)
        {
            if (record == null) return;
            record.RepairStartedAtUtc = null;
            record.RepairEtaUtc = null;
            // Zero marks "no cycle". StartRepair always rewrites these fields, so a stale target
            // cannot leak into the next cycle.
            record.RepairTargetEngineHp = 0;
            record.RepairTargetBodyHp = 0;
            record.RepairTargetTankHp = 0;
            record.RepairCapPct = 0;
        }
    }
}
