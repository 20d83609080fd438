using System;

namespace EltaRen.Data
{
    // Static pick-list of plausible carriers + descriptive tenure buckets.
    // Intentionally deterministic per driver name, so an officer running the
    // same driver twice sees the same dataset entry.
    internal class CommercialEmployerRecord
    {
        public string DriverName { get; set; }
        public bool IsOwnerOperator { get; set; }
        public string CompanyName { get; set; }
        public string DotNumber { get; set; }
        public string Tenure { get; set; }
    }

    internal static class CommercialEmployerPool
    {
        private static readonly string[] Carriers = new[]
        {
            "Vinewood Freight Co.",
            "Los Santos Heavy Haul",
            "Sandy Shores Logistics",
            "Pacific Bluffs Transport",
            "El Burro Brothers Trucking",
            "Strawberry Express LLC",
            "Davis Industrial Carriers",
            "Paleto Bay Hauling",
            "Banning Brothers Freight",
            "Grapeseed Agricultural Transport",
            "Cypress Flats Cargo",
            "Mt. Chiliad Mining & Materials",
            "Port of LS Container Services",
            "Vespucci Beverage Distributors",
            "Murrieta Heights Petroleum",
            "Senora Desert Bulk Transport",
            "Great Ocean Highway Logistics",
            "Davis Quartz Aggregate",
            "Maze Bank Armored Transport",
            "Galileo Highway Carriers"
        };

        private static readonly string[] TenureBuckets = new[]
        {
            "just over 6 months",
            "about a year",
            "almost 2 years",
            "3 years",
            "5 years",
            "7 years",
            "over 10 years",
            "almost 15 years",
            "20+ years"
        };

        // Percent of drivers in the pool run as owner-operators — own a rig and
        // haul under their own USDOT.
        private const int OwnerOperatorPct = 20;

        public static CommercialEmployerRecord Lookup(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName)) return null;
            // DriverName and the LLC name keep this casing even though the seed ignores case.
            string key = driverName.Trim();

            // Every value below is drawn from this seeded sequence in a fixed order. Adding,
            // removing or reordering a draw changes the record for every driver.
            var rng = new Random(DeterministicSeed(key));
            // Next(100) yields 0..99, so 20 of the 100 values make an owner-operator.
            bool isOwner = rng.Next(100) < OwnerOperatorPct;
            string legal = isOwner ? BuildOwnerOperatorLegalName(key) : Carriers[rng.Next(Carriers.Length)];

            // About 80% of drivers get six digits (100000..999998, upper bound exclusive) and the
            // rest get seven.
            return new CommercialEmployerRecord
            {
                DriverName = key,
                IsOwnerOperator = isOwner,
                CompanyName = legal,
                DotNumber = "USDOT " + (rng.Next(0, 100) < 80
                    ? rng.Next(100000, 999999).ToString()
                    : rng.Next(1000000, 9999999).ToString()),
                Tenure = TenureBuckets[rng.Next(TenureBuckets.Length)],
            };
        }

        /// <summary>
        /// "Surname Trucking LLC" — the usual DBA format for owner-operators.
        /// If no surname can be extracted, fall back to the whole driver name
        /// as the root so we always serve something sensible.
        /// </summary>
        private static string BuildOwnerOperatorLegalName(string driverName)
        {
            string surname = ExtractSurname(driverName);
            if (string.IsNullOrEmpty(surname)) surname = driverName;
            return $"{surname} Trucking LLC";
        }

        /// <summary>
        /// Last space-separated token of a full name. Drops any middle name.
        /// Single-word inputs pass through unchanged.
        /// </summary>
        private static string ExtractSurname(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return "";
            int lastSpace = fullName.LastIndexOf(' ');
            // "Mary Ann Lee" gives "Lee". Lookup trims the key, so the last token is never empty
            // there.
            return lastSpace >= 0 ? fullName.Substring(lastSpace + 1) : fullName;
        }

        /// <summary>
        /// FNV-1a hash for deterministic PRNG seeding. Stable across processes
        /// (unlike <c>String.GetHashCode</c>), so the same driver always maps to
        /// the same record.
        /// </summary>
        private static int DeterministicSeed(string name)
        {
            unchecked
            {
                uint h = 0x811C9DC5u;
                // Lowercased, so "John Smith" and "john smith" share a record. Chars are hashed as
                // UTF-16 units, not bytes.
                string s = name.ToLowerInvariant();
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    h ^= (uint)c;
                    h *= 0x01000193u;
                }
                // Changing this final mix or either constant above remaps every driver.
                h ^= 0xC0A2120Bu;
                return (int)h;
            }
        }
    }
}
