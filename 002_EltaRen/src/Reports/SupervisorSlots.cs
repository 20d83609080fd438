using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Reports
{
    /// <summary>
    /// Maps a report category (ReportType) to the supervisor slot that owns
    /// the review for that category.
    /// </summary>
    internal static class SupervisorSlots
    {
        /// <summary>
        /// Resolve the supervisor slot for a ReportType. Anything outside the
        /// Major Crimes and Property categories routes to
        /// <see cref="SupervisorSlot.General"/>.
        /// </summary>
        public static SupervisorSlot ForReportType(string reportType)
        {
            // Matching is exact and case-sensitive. A null or unrecognised type falls to General.
            switch (reportType)
            {
                case "use_of_force":
                case "death_certificate":
                    return SupervisorSlot.MajorCrimes;

                case "accident":
                case "robbery_theft":
                case "impound":
                case "cve":
                    return SupervisorSlot.Property;

                // "field_interview" is listed only for clarity. The default would route it the
                // same way.
                case "field_interview":
                default:
                    return SupervisorSlot.General;
            }
        }

        public static string Label(SupervisorSlot slot)
        {
            switch (slot)
            {
                case SupervisorSlot.MajorCrimes: return "Major Crimes";
                case SupervisorSlot.Property:    return "Property";
                case SupervisorSlot.General:     return "General";
                // This covers numeric values cast to SupervisorSlot that match no named member.
                default:                         return "General";
            }
        }
    }
}
