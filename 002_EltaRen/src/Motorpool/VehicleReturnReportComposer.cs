using System;
using System.Collections.Generic;
using EltaRen.Inbox;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Builds a 'Vehicle Return Report' inbox item on check-in. Sent by the
    /// in-world Motor Pool Sergeant persona — reads the shift-start vs.
    /// shift-end snapshot deltas + the final service status + the operator
    /// name to compose a report on the unit's return condition.
    ///
    /// Bad shifts (Maintenance flag, heavy damage, multiple collisions) get
    /// a sterner note; clean shifts get a short, clean confirmation.
    /// </summary>
    internal static class VehicleReturnReportComposer
    {
        /// <summary>
        /// Composes a return report. If there is nothing notable to say, the
        /// report still arrives with a low-key note.
        /// </summary>
        /// <param name="record">The vehicle's record.</param>
        /// <param name="shiftStart">
        /// Snapshot captured at shift start. May be null — defaults to a
        /// fresh snapshot.
        /// </param>
        /// <param name="finalSnap">Snapshot captured at check-in. May be null — defaults to a fresh snapshot.</param>
        /// <param name="finalStatus">Status after check-in.</param>
        /// <param name="operatorName">Display name of the operator returning the unit. Used in the greeting line; null/empty omits it.</param>
        public static void Compose(MotorpoolVehicleRecord record, MotorpoolVehicleStateSnapshot shiftStart, MotorpoolVehicleStateSnapshot finalSnap, MotorpoolStatus finalStatus, string operatorName)
        {
            try
            {
                // Without a config there is no display name or plate for the subject line, so no
                // report is filed.
                if (record?.Config == null) return;
                // A null snapshot becomes a fresh one at full health with zero counters. The
                // deltas are then measured against those defaults, not the vehicle's real starting
                // state.
                if (shiftStart == null) shiftStart = new MotorpoolVehicleStateSnapshot();
                if (finalSnap == null) finalSnap = new MotorpoolVehicleStateSnapshot();

                // Compute deltas across the shift.
                ShiftDeltas deltas = ComputeDeltas(shiftStart, finalSnap);

                // Bucket deltas into wins and improvements.
                var (wins, improvements) = ClassifyDeltas(deltas, finalStatus);

                // Sergeant's Take — the closer paragraph.
                string take = BuildSergeantRemark(record, deltas, finalStatus);

                // The signature is built before the item, and that step swallows its own errors,
                // so a settings failure never cancels the report.
                string signature = BuildSignature();

                InboxItem item = new InboxItem();
                item.Id = System.Guid.NewGuid().ToString("N");
                item.ReceivedAt = DateTime.Now;
                item.From = "Motor Pool Sergeant";
                item.FromRank = "Sergeant";
                item.FromUnit = "Motor Pool";
                item.Subject = "Vehicle Return Report — " + record.Config.DisplayName + " (" + record.Config.PlateText + ")";
                item.Greeting = BuildGreeting(record, deltas, operatorName);
                item.Wins = wins;
                item.Improvements = improvements;
                item.Take = take;
                item.Signature = signature;
                item.IsRead = false;
                InboxStore.Add(item);
                Core.Log.Info("VehicleReturnReportComposer: filed return report for " + record.Config.Id + " (" + record.Config.DisplayName + ").");
            }
            catch (System.Exception ex)
            {
                // Any failure while building or filing only logs a warning, so check-in goes on
                // without a report.
                Core.Log.Warn("VehicleReturnReportComposer.Compose threw — return report skipped: " + ex.Message);
            }
        }

        private static ShiftDeltas ComputeDeltas(MotorpoolVehicleStateSnapshot start, MotorpoolVehicleStateSnapshot end)
        {
            // Deltas are clamped to be non-negative.
            double Pos(double v)
            {
                // Repairs, refuels or counter resets during a shift would give negative values.
                // These report as 0, not as a gain.
                if (v < 0d)
                {
                    return 0d;
                }
                return v;
            }

            return new ShiftDeltas
            {
                EngineHpLost = Pos(start.EngineHealth - end.EngineHealth),
                BodyHpLost = Pos(start.BodyHealth - end.BodyHealth),
                MilesDriven = Pos(end.OdometerMiles - start.OdometerMiles),
                OilLifeLost = Pos(start.OilLifePct - end.OilLifePct),
                NewCollisions = Math.Max(0, end.CollisionCount - start.CollisionCount),
                NewTickets = Math.Max(0, end.TicketsIssued - start.TicketsIssued),
                DirtGained = Pos(end.DirtLevel - start.DirtLevel),
                Duration = end.CapturedAtUtc > start.CapturedAtUtc
                    ? end.CapturedAtUtc - start.CapturedAtUtc
                    : TimeSpan.Zero
            };
        }

        private static string BuildGreeting(MotorpoolVehicleRecord r, ShiftDeltas d, string operatorName)
        {
            string operatorClause = string.IsNullOrWhiteSpace(operatorName) ? "" : " by " + operatorName;
            // Below 0.1 mi the "{0:F1}" format would print 0.0, so the stationary wording is used
            // instead.
            string milesClause = d.MilesDriven >= 0.1
                ? string.Format("{0:F1} mi on this shift", d.MilesDriven)
                : "stationary or very short shift";
            return r.Config.DisplayName + " returned" + operatorClause + " — " + milesClause + ".";
        }

        private static (List<string> wins, List<string> improvements) ClassifyDeltas(ShiftDeltas d, MotorpoolStatus finalStatus)
        {
            // Wins — things going well.
            List<string> wins = new List<string>();

            // Improvements — things to address.
            List<string> improvements = new List<string>();

            // The 20 HP threshold filters out minor scrapes. A loss of exactly 20 is still listed.
            if (d.EngineHpLost >= 20d)
            {
                improvements.Add(string.Format("Engine took {0:F0} HP of damage.", d.EngineHpLost));
            }

            if (d.BodyHpLost >= 20d)
            {
                improvements.Add(string.Format("Body lost {0:F0} HP — visible cosmetic damage.", d.BodyHpLost));
            }

            if (d.NewCollisions > 0)
            {
                improvements.Add(d.NewCollisions == 1 ? "1 collision reported." : string.Format("{0} collisions reported.", d.NewCollisions));
            }

            if (d.DirtGained >= 3d)
            {
                improvements.Add("Came back dirty — needs a wash.");
            }

            if (d.OilLifeLost >= 15d)
            {
                improvements.Add(string.Format("Oil life dropped {0:F0}% — schedule service soon.", d.OilLifeLost));
            }

            if (finalStatus == MotorpoolStatus.Maintenance)
            {
                improvements.Add("Auto-flagged for Maintenance — damage past the threshold.");
            }

            if (finalStatus == MotorpoolStatus.Destroyed)
            {
                improvements.Add("Unit is a total loss. Insurance paperwork incoming.");
            }

            // The clean wins.
            if (d.NewCollisions == 0 && d.MilesDriven > 1d)
            {
                wins.Add("No collisions on the books.");
            }

            // Tickets count as a win, not an issue. They also keep the uneventful fallback from
            // being added.
            if (d.NewTickets > 0)
            {
                wins.Add(d.NewTickets == 1 ? "1 citation/arrest filed from this unit." : string.Format("{0} citations / arrests filed from this unit.", d.NewTickets));
            }

            // Both "clean" wins can appear together when driven more than 5 mi with under 5 HP of
            // loss.
            if (d.MilesDriven > 5d && d.EngineHpLost < 5d && d.BodyHpLost < 5d)
            {
                wins.Add("Returned in clean condition — no notable wear.");
            }

            // If everything is uneventful, add a low-key win so the
            // wins block isn't empty.
            if (wins.Count == 0 && improvements.Count == 0)
            {
                wins.Add("Uneventful patrol — minimal mileage logged.");
            }

            return (wins, improvements);
        }

        private static string BuildSergeantRemark(MotorpoolVehicleRecord r, ShiftDeltas d, MotorpoolStatus finalStatus)
        {
            // The checks run in priority order: destroyed, then maintenance, then heavy damage,
            // then clean. Only the first match returns, so a destroyed unit never gets the
            // rough-shift note.
            if (finalStatus == MotorpoolStatus.Destroyed)
            {
                return r.Config.DisplayName + "'s on the trade-in pile. We'll get the paperwork started; in the meantime grab another unit.";
            }

            if (finalStatus == MotorpoolStatus.Maintenance)
            {
                return "Pulled " + r.Config.DisplayName + " for service — damage past the threshold. Should be back in rotation after the shop signs off.";
            }

            // Heavy-damage close — the shift was rough.
            if (d.EngineHpLost >= 100d || d.BodyHpLost >= 100d || d.NewCollisions >= 2)
            {
                return string.Format(
                    "That was a rough shift on {0}. Engine took {1:F0} HP, body's {2:F0} HP down. Let's slow down out there.",
                    r.Config.DisplayName,
                    d.EngineHpLost,
                    d.BodyHpLost);
            }

            // Clean-shift close — short, positive acknowledgment.
            if (d.MilesDriven >= 30d && d.EngineHpLost < 10d && d.BodyHpLost < 10d)
            {
                return string.Format(
                    "Clean return — {0:F0} miles, almost no wear. Appreciate the careful driving.", d.MilesDriven);
            }

            // Very short shift.
            if (d.MilesDriven < 5d)
            {
                return "Quick turn-around on " + r.Config.DisplayName + ". Anything to flag for the shop?";
            }

            // Standard default close — modest acknowledgment.
            return "Standard return on " + r.Config.DisplayName + ". Nothing major. Catch you next shift.";
        }

        private static string BuildSignature()
        {
            try
            {
                // Department-aware signature line: the user's configured
                // department prefixes the Motor Pool line when set.
                string dept = Core.UserSettingsStore.Snapshot()?.Department ?? "";

                if (string.IsNullOrWhiteSpace(dept))
                {
                    return "Motor Pool · Sgt. Davis";
                }

                return dept + " Motor Pool · Sgt. Davis";
            }
            catch
            {
                return "Motor Pool · Sgt. Davis";
            }
        }

        private class ShiftDeltas
        {
            public double EngineHpLost
            {
                get;
                set;
            }

            public double BodyHpLost
            {
                get;
                set;
            }

            public double MilesDriven
            {
                get;
                set;
            }

            public double OilLifeLost
            {
                get;
                set;
            }

            public int NewCollisions
            {
                get;
                set;
            }

            public int NewTickets
            {
                get;
                set;
            }

            public double DirtGained
            {
                get;
                set;
            }

            public TimeSpan Duration
            {
                get;
                set;
            }
        }
    }
}
