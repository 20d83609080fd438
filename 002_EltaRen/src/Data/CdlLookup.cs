using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>
    /// Mock CDL record for a commercial driver.
    ///
    /// CDL classes in real US jurisdictions all derive from combination:
    ///  - Class A — combination vehicle ≥ 26,001 lbs GVWR (e.g. tractor +
    ///              trailer or tanker). Most common class for long-haul.
    ///  - Class B — single vehicle ≥ 26,001 lbs (straight truck / dump).
    ///  - Class C — single vehicle 16,001–26,000 lbs that's oversize OR
    ///              carries hazmat (Endorsement H required for hazmat).
    ///
    /// Endorsements (in-class authority):
    ///  - H — Hazmat (Class A/B/C with hazmat loads).
    ///  - P — Passenger transport (buses, charter).
    ///  - N — Tanker (modifies Class A/B for liquid bulk).
    ///  - S — School bus operation (in-state only, not multi-state-CDL).
    ///  - T — Double/triple trailers up to 75 ft.
    ///  - X — Combined Tanker + Hazmat (must hold BOTH N and H).
    /// </summary>
    internal class CdlRecord
    {
        /// <summary>
        /// Set from the trimmed input name, not the raw one.
        /// </summary>
        public string DriverName { get; set; }
        public string LicenseNumber { get; set; }
        /// <summary>"A", "B", or "C".</summary>
        public string Class { get; set; }
        /// <summary>Endorsements held by this driver. Codes from {H, P, N, S, T, X}.</summary>
        public List<string> Endorsements { get; set; } = new List<string>();
        /// <summary>Restrictions (corrective lenses, daytime-only, automatic transmission only).</summary>
        public List<string> Restrictions { get; set; } = new List<string>();
        public DateTime IssuedOn { get; set; }
        public DateTime ExpiresOn { get; set; }
        /// <summary>
        /// "Expired" records always carry a past ExpiresOn; reasons are set only for Expired and
        /// Suspended.
        /// </summary>
        public string Status { get; set; }   // "Valid" | "Expired" | "Suspended" | "None"
        public string StatusReason { get; set; }
        public string IssuingState { get; set; } = "San Andreas";
    }

    /// <summary>
    /// Builds repeatable mock CDL records seeded from the driver name alone.
    /// </summary>
    internal static class CdlPool
    {
        // Weighted status pool. Real-world: ~95% of active CDL holders are
        // valid; ~3% expired (lapsed renewal or late medical); ~2% suspended.
        // 'None' (no CDL at all) is rare in this scenario — anyone getting
        // pulled with a tractor-trailer should have one. (~3% for color.)
        private static readonly (string status, int weight)[] StatusWeights = new[] {
            ("Valid",     84), ("Expired",   8), ("Suspended", 5), ("None", 3)
        };

        private static readonly (string cls, int weight)[] ClassWeights = new[] {
            ("A", 65), ("B", 25), ("C", 10)
        };

        // Endorsement pool — most drivers carry 0–2.
        private static readonly string[] AllEndorsements = new[] { "H", "P", "N", "S", "T", "X" };
        /// <summary>
        /// These codes are drawn as-is and stored unexplained in the record.
        /// </summary>
        private static readonly string[] AllRestrictions = new[] { "E", "L", "M", "N", "O", "V", "Z" };
        private static readonly string[] SuspendReasons = new[] {
            "Failure to pay child support",
            "DUI conviction (within 3 years)",
            "Two serious traffic violations within 3 years",
            "Refusing chemical test at roadside",
            "Operating CMV without CDL",
            "Operating CMV outside endorsement",
        };
        private static readonly string[] ExpireReasons = new[] {
            "Renewal lapsed — overdue 4 months",
            "Renewal lapsed — overdue 11 months",
            "Renewal lapsed — overdue 2 years",
            "Medical certificate withdrawn — CDL downgraded",
        };

        public static CdlRecord Lookup(string driverName)
        {
            // Blank names return null instead of a record.
            if (string.IsNullOrWhiteSpace(driverName)) return null;
            var seedName = driverName.Trim();
            var rng = new Random(DeterministicSeed(seedName));

            var status = PickWeighted(StatusWeights, rng);
            var cls    = PickWeighted(ClassWeights, rng);

            // Issued + expiry: 5-year renewal cadence typical.
            var issuedDaysAgo = rng.Next(365, 365 * 8); // 1 to 8 years ago
            var issued = DateTime.Today.AddDays(-issuedDaysAgo);
            // Expiry is five years after issue; Valid records past it are rolled forward below.
            var expires = issued.AddYears(5);

            // Align with status — Expired drivers have a past expiry, Suspended
            // ones may or may not have a future expiry.
            string statusReason = null;
            if (status == "Expired")
            {
                // Expired status with a still-future expiry is pushed 60–719 days into the past.
                if (expires > DateTime.Today)
                    expires = DateTime.Today.AddDays(-rng.Next(60, 720));
                statusReason = ExpireReasons[rng.Next(ExpireReasons.Length)];
            }
            else if (status == "Suspended")
            {
                statusReason = SuspendReasons[rng.Next(SuspendReasons.Length)];
            }
            else if (status == "Valid")
            {
                // Valid records follow the 5-year renewal cadence until the expiry is in the future.
                while (expires <= DateTime.Today)
                    expires = expires.AddYears(5);
            }

            // Endorsements: ~60% of drivers draw up to two, duplicates skipped.
            var endorsements = new List<string>();
            // Draws 0, 1 or 2, so about 40% of that 60% still end up with none; duplicates shrink
            // the count further.
            var endorsementCount = rng.Next(0, 100) < 60 ? rng.Next(0, 3) : 0;
            for (int i = 0; i < endorsementCount; i++)
            {
                var pick = AllEndorsements[rng.Next(AllEndorsements.Length)];
                if (!endorsements.Contains(pick)) endorsements.Add(pick);
            }
            // 'X' (combined tanker + hazmat) covers both N and H
            if (endorsements.Contains("X"))
            {
                // Keeps X from appearing alongside the N and H it already stands for.
                endorsements.Remove("H");
                endorsements.Remove("N");
            }

            // Restrictions: ~20% of drivers.
            var restrictions = new List<string>();
            if (rng.Next(0, 100) < 20)
                restrictions.Add(AllRestrictions[rng.Next(AllRestrictions.Length)]);

            var license = "CDL-" + GenerateNumber(rng, 8);

            return new CdlRecord {
                DriverName    = seedName,
                LicenseNumber = license,
                Class         = cls,
                Endorsements  = endorsements,
                Restrictions  = restrictions,
                IssuedOn      = issued,
                ExpiresOn     = expires,
                Status        = status,
                StatusReason  = statusReason,
                IssuingState  = "San Andreas",
            };
        }

        // ----------------------------- helpers -----------------------------
        private static int DeterministicSeed(string name)
        {
            // FNV-1a over the lower-cased name, so "SMITH" and "smith" get the same record.
            unchecked
            {
                uint h = 2166136261;
                foreach (var ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
                h ^= 0xCD1F5A6E;
                return (int)h;
            }
        }

        /// <summary>
        /// Roll falls in 0 to total-1 and walks the running sums: with 84/8/5/3, a roll of 90 gives
        /// Expired.
        /// </summary>
        private static string PickWeighted((string status, int weight)[] table, Random rng)
        {
            int total = 0;
            foreach (var (_, w) in table) total += w;
            int roll = rng.Next(0, total);
            int acc = 0;
            foreach (var (s, w) in table)
            {
                acc += w;
                if (roll < acc) return s;
            }
            // Reached only if total is zero or negative.
            return table[table.Length - 1].status;
        }

        private static string GenerateNumber(Random rng, int digits)
        {
            var d = new char[digits];
            for (int i = 0; i < digits; i++) d[i] = (char)('0' + rng.Next(0, 10));
            return new string(d);
        }
    }
}
