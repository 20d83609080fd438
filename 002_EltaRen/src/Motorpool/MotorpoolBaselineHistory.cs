using System;
using System.Collections.Generic;
using EltaRen.Chat;
using EltaRen.Reports;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Deterministic baseline service history for the Vehicle details
    /// timeline. Every vehicle gets a stable History list seeded from its
    /// id (FNV-1a → System.Random) so the same plate reads identically
    /// across pane opens AND app restarts.
    ///
    /// Two voices rotate across the history:
    ///   * supervision-registered units (Type=Supervisor) pull from
    ///     SupervisorPool
    ///   * all other categories pull from OfficerPool, styled via
    ///     OfficerTitle.
    ///
    /// Never persisted: this is presentation data.
    /// </summary>
    internal static class MotorpoolBaselineHistory
    {
        private const uint Fnv1aOffset = 2166136261u;
        private const uint Fnv1aPrime = 16777619u;

        /// <summary>
        /// The sequence of rng calls below is part of the output. Adding, removing or reordering
        /// any Next call changes the history of every plate. Only the offsets are stable, because
        /// times are anchored to the current UTC clock.
        /// </summary>
        public static List<ServiceHistoryEntry> For(string vehicleId, string unitTypeName)
        {
            var result = new List<ServiceHistoryEntry>();
            // A blank id yields an empty history rather than a shared default one.
            if (string.IsNullOrWhiteSpace(vehicleId))
                return result;

            // Masks off the sign bit so the seed is non-negative.
            int seed = (int)(Fnv1aHash(vehicleId) & 0x7FFFFFFF);
            var rng = new Random(seed);
            bool isSupervisor = string.Equals(unitTypeName, "Supervisor",
                StringComparison.OrdinalIgnoreCase);

            // Trip count: 3–8 deterministic per plate.
            int tripCount = 3 + rng.Next(6);

            // A small set of regulars per vehicle keeps the timeline
            // readable — most cruisers are checked out and back in by
            // the same few operators.
            List<string> regulars = PickOperators(rng, isSupervisor, regularCount: 2 + rng.Next(2));

            // Each trip lands 7–90 days back at a random time of day.
            // Dates avoid global midnight so they don't render as
            // stacked 00:00 entries.
            DateTime now = DateTime.UtcNow;
            var dates = new List<DateTime>(tripCount);
            for (int i = 0; i < tripCount; i++)
            {
                // Next(84) returns 0–83, so each trip lands 7–90 days back.
                int daysBack = 7 + rng.Next(84);   // 7 → 90 days
                int hourOfDay = rng.Next(24);
                int minute = rng.Next(60);
                // Removes the current hour and minute and adds random ones. The time of day comes
                // from the rng, while seconds still carry over from now.
                dates.Add(now.AddDays(-daysBack)
                             .AddHours(-now.Hour)
                             .AddHours(hourOfDay)
                             .AddMinutes(-now.Minute)
                             .AddMinutes(minute));
            }
            // Oldest first.
            dates.Sort();

            // Each date keeps its index after the sort, so check-outs are generated in
            // chronological order.
            for (int i = 0; i < tripCount; i++)
            {
                string openerName = PickFromRotation(regulars, rng, i);
                DateTime outAt = dates[i];
                // 4 – 10h duty stretch so check-out/check-in always
                // straddle a sane boundary instead of, e.g., 12-13
                // minutes apart.
                DateTime backAt = outAt.AddHours(4 + rng.Next(7));

                result.Add(new ServiceHistoryEntry
                {
                    AtUtc       = outAt,
                    Kind        = "CheckOut",
                    Operator    = openerName,
                    Message     = $"Checked out by {openerName}",
                });
                result.Add(new ServiceHistoryEntry
                {
                    AtUtc       = backAt,
                    Kind        = "CheckIn",
                    Operator    = openerName,
                    Message     = $"Checked in by {openerName}",
                });
            }

            // Maintenance interlude: ~60% of cruisers carry one shop
            // entry, the rest none. Operator stays "shop" so shop time
            // can be told apart from on-duty time.
            if (rng.Next(100) < 60)
            {
                // Next(60) gives 21–80 days back. This entry is not tied to trip dates and can
                // fall inside a duty stretch.
                int daysBack = 21 + rng.Next(60);
                string note = MaintenanceNotes[rng.Next(MaintenanceNotes.Length)];
                result.Add(new ServiceHistoryEntry
                {
                    AtUtc       = now.AddDays(-daysBack).AddHours(-rng.Next(24)),
                    Kind        = "Maintenance",
                    Operator    = "shop",
                    Message     = note,
                });
            }

            // Occasional status change: ~25% of the time the vehicle
            // carries a return-to-service entry from an inspection.
            if (rng.Next(100) < 25)
            {
                // Next(60) gives 30–89 days back, minus up to 7 hours.
                int daysBack = 30 + rng.Next(60);
                result.Add(new ServiceHistoryEntry
                {
                    AtUtc       = now.AddDays(-daysBack).AddHours(-rng.Next(8)),
                    Kind        = "StatusChange",
                    Operator    = "fleet",
                    Message     = "Cleared for service following annual inspection",
                });
            }

            // Sort oldest → newest.
            result.Sort((a, b) => a.AtUtc.CompareTo(b.AtUtc));
            // The list is sorted by time only, so entry kinds interleave.
            return result;
        }

        /// <summary>
        /// Picks the operator names for a vehicle. Supervision-registered
        /// units borrow from the supervisor roster; everything else
        /// stays officer-rank.
        /// </summary>
        private static List<string> PickOperators(Random rng, bool isSupervisor,
                                                   int regularCount)
        {
            var pool = new List<string>();

            if (isSupervisor)
            {
                var sups = SupervisorPool.All;
                if (sups == null || sups.Length == 0)
                    return new List<string> { "Sgt. Davis", "Lt. Reyes" };
                // Asks for regularCount + 1 distinct rosters, capped at the roster size. Names
                // never repeat within one vehicle.
                var picks = TakeDistinct(rng, sups.Length, Math.Min(regularCount + 1, sups.Length));
                foreach (int i in picks)
                {
                    var p = sups[i];
                    // A null rank falls back to Sergeant before it is abbreviated.
                    string rank = AbbreviateRank(p.Rank ?? "Sergeant");
                    pool.Add($"{rank} {p.LastName}");
                }
                return pool;
            }

            var officers = OfficerPool.All;
            if (officers == null || officers.Length == 0)
                return new List<string> { "Ofc. Reyes", "Ofc. Vega" };

            // The officer path draws from the generator in the same way as the supervisor path, so
            // both stay deterministic per plate.
            var officerPicks = TakeDistinct(rng, officers.Length, Math.Min(regularCount + 1, officers.Length));
            // The title prefix comes from the current OfficerTitle setting, so it can change
            // between runs even though the names don't.
            string prefix = OfficerTitle.EffectiveAbbreviation();
            foreach (int i in officerPicks)
            {
                pool.Add($"{prefix} {officers[i].LastName}");
            }
            return pool;
        }

        /// <summary>
        /// Partial Fisher–Yates draw. Returns at most min(want, max) distinct indices in 0..max-1,
        /// in draw order. When max is 0, the result is empty.
        /// </summary>
        private static List<int> TakeDistinct(Random rng, int max, int want)
        {
            var indices = new List<int>(max);
            for (int i = 0; i < max; i++) indices.Add(i);
            var picked = new List<int>(want);
            for (int i = 0; i < want && indices.Count > 0; i++)
            {
                int pos = rng.Next(indices.Count);
                picked.Add(indices[pos]);
                indices.RemoveAt(pos);
            }
            return picked;
        }

        private static string PickFromRotation(List<string> regulars, Random rng, int shiftIndex)
        {
            if (regulars == null || regulars.Count == 0) return "Unknown";
            // 60% chance of the primary regular, else an even roll
            // across the rest of the crew, so the timeline doesn't
            // alternate ABABAB.
            if (regulars.Count == 1 || rng.Next(100) < 60) return regulars[0];
            // Next(Count - 1) returns 0..Count-2, so the offset covers indices 1..Count-1 and
            // never the primary.
            return regulars[1 + rng.Next(regulars.Count - 1)];
        }

        /// <summary>
        /// Supervisor ranks come back as full ranks ("Sergeant",
        /// "Lieutenant"). Abbreviate up front so synthetic timeline rows
        /// use the same shorthand throughout, instead of
        /// "Sergeant Davis" / "Lt. Reyes" next to each other in the
        /// same log.
        /// </summary>
        private static string AbbreviateRank(string rank)
        {
            if (string.IsNullOrEmpty(rank)) return "Sgt.";
            // Matching is case-insensitive and ignores surrounding whitespace.
            switch (rank.Trim().ToLowerInvariant())
            {
                case "sergeant":       return "Sgt.";
                case "staff sergeant": return "S.Sgt.";
                case "lieutenant":     return "Lt.";
                case "captain":        return "Capt.";
                case "commander":      return "Cmdr.";
                case "watch commander":return "W.Cmdr.";
                case "chief":          return "Chf.";
                case "deputy chief":   return "D.Chf.";
                case "inspector":      return "Insp.";
            }
            // Unknown ranks pass through unchanged, without a trailing dot.
            return rank;
        }

        /// <summary>
        /// Hashes UTF-16 code units rather than encoded bytes. Non-ASCII ids therefore hash
        /// differently from a byte-wise FNV-1a.
        /// </summary>
        private static uint Fnv1aHash(string s)
        {
            uint h = Fnv1aOffset;
            if (string.IsNullOrEmpty(s)) return h;
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= Fnv1aPrime;
            }
            return h;
        }

        private static readonly string[] MaintenanceNotes = new[]
        {
            "Routine maintenance — oil change, filter, tire rotation",
            "Brake pads replaced — front + rear",
            "Annual inspection passed",
            "Detail — interior + exterior cleaning",
            "Light bar bulb replaced",
            "Radio re-flashed after dispatch firmware update",
            "Push bar realigned after minor contact",
            "Headlight assembly replaced",
            "Battery swap — old cell wouldn't hold charge",
            "Transmission fluid flushed",
        };
    }
}
