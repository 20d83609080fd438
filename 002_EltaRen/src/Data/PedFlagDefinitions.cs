using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>The built-in personality flag catalogue.</summary>
    internal static class PedFlagDefinitions
    {
        /// <summary>Built-in flags in display order.</summary>
        public static readonly IReadOnlyList<PedFlag> All = new List<PedFlag>
        {
            Flag("violent", "Violent", "History of violence against others.", "Critical", 70, "Assault", "Battery", "Robbery", "Murder", "Kidnapping", "Manslaughter"),
            Flag("armed-and-dangerous", "Armed and Dangerous", "Known to carry weapons; approach with caution.", "Critical", 60, "Weapon", "Firearm", "Armed"),
            Flag("cop-hater", "Hostile to Police", "Openly hostile toward law enforcement.", "Critical", 4),
            Flag("resists-arrest", "Resists Arrest", "Has resisted or obstructed officers before.", "Warning", 70, "Resisting", "Obstruction", "Evading"),
            Flag("flight-risk", "Flight Risk", "Has fled from officers or skipped court.", "Warning", 60, "Evading", "Failure to Appear", "Hit and Run", "Parole Violation"),
            Flag("known-gang-member", "Known Gang Member", "Documented gang affiliation.", "Warning", 3),
            Flag("mentally-unstable", "Mentally Unstable", "History of erratic behaviour; may need a crisis response.", "Warning", 3),
            Flag("sovereign-citizen", "Sovereign Citizen", "Rejects the authority of officers and courts; expect arguments about jurisdiction.", "Info", 2),
            Flag("diplomatic-immunity", "Diplomatic Immunity", "Holds diplomatic status; arrest needs a supervisor's approval.", "Info", 1),
        };

        /// <summary>Built-in flag by id, or null (custom flags are not included).</summary>
        public static PedFlag ById(string id) => All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>Built-in or custom flag by id, or null.</summary>
        public static PedFlag CatalogById(string id) => ById(id) ?? CustomPedFlagsStore.ById(id);

        private static PedFlag Flag(string id, string name, string description, string severity, int probability, params string[] keywords)
        {
            return new PedFlag
            {
                Id = id, Name = name, Description = description, Severity = severity, DefaultProbability = probability,
                TriggerType = keywords.Length > 0 ? "History" : "Probability", TriggerKeywords = keywords.ToList(),
            };
        }
    }
}
