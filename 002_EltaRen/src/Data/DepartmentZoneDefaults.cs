using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>Default zone set and highway flag for one department.</summary>
    internal class DepartmentDefaults
    {
        /// <summary>
        /// Only the SAHP defaults set this to true.
        /// </summary>
        public bool IsHighwayType { get; set; }
        public List<string> ZoneCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Default starting zone list for each department, so each department starts
    /// scoped to its real jurisdiction rather than blank.
    /// </summary>
    internal static class DepartmentZoneDefaults
    {
        /// <summary>Default starting zone set for <paramref name="departmentId"/>. Unknown
        /// or empty ids fall back to <see cref="AllZonesDefault"/>.</summary>
        public static DepartmentDefaults For(string departmentId)
        {
            // Ids are trimmed and matched case-insensitively. For example, " lspd" resolves to
            // LSPD.
            if (string.IsNullOrWhiteSpace(departmentId)) return AllZonesDefault();

            switch (departmentId.Trim().ToUpperInvariant())
            {
                case "LSPD":
                    return Build(new[] { ZoneRegion.LosSantos, ZoneRegion.Industrial, ZoneRegion.Airport },
                                 extraCodes: new[] { "LSIA" },
                                 highway: false);

                case "LSSD":
                    return Build(new[] { ZoneRegion.LSCounty, ZoneRegion.Wilderness },
                                 extraCodes: new string[0],
                                 highway: false);

                case "BCSO":
                    return Build(new[] { ZoneRegion.BlaineCounty, ZoneRegion.Wilderness },
                                 extraCodes: new[] { "SANAIR" },
                                 highway: false);

                case "SAHP":
                    // Adds the whole Highway region on top of county coverage, plus the SANAND
                    // outlier.
                    return Build(new[] { ZoneRegion.Highway, ZoneRegion.LSCounty, ZoneRegion.BlaineCounty, ZoneRegion.Wilderness },
                                 extraCodes: new[] { "SANAND" },
                                 highway: true);

                // Federal / specialist — generalist groups that work anywhere
                case "USMS":
                case "FBI":
                case "MP":
                    return AllZonesDefault();

                default:
                    // Unknown ids get every zone, the same as the federal groups.
                    return AllZonesDefault();
            }
        }

        /// <summary>All built-in zone codes — the fallback for departments with no
        /// specific jurisdiction defined, and for unknown department ids.</summary>
        public static DepartmentDefaults AllZonesDefault()
        {
            return new DepartmentDefaults
            {
                ZoneCodes = ZoneDefinitions.All.Select(z => z.Code).ToList(),
                IsHighwayType = false
            };
        }

        /// <summary>
        /// Picks every zone belonging to one of <paramref name="regions"/>,
        /// plus the explicit <paramref name="extraCodes"/> for outliers (LSIA,
        /// SANAIR, SANAND), dedupes case-insensitively.
        /// </summary>
        private static DepartmentDefaults Build(ZoneRegion[] regions, string[] extraCodes, bool highway)
        {
            // A set is used so extra codes already covered by a region are not listed twice. The
            // resulting order follows the HashSet and is not guaranteed.
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var z in ZoneDefinitions.All)
            {
                foreach (var r in regions)
                {
                    if (z.Region == r) { set.Add(z.Code); break; }
                }
            }
            // Extra codes are added without checking they exist in ZoneDefinitions.
            foreach (var c in extraCodes) set.Add(c);

            return new DepartmentDefaults
            {
                ZoneCodes = set.ToList(),
                IsHighwayType = highway
            };
        }
    }
}
