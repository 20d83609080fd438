using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>Rolls a person's personality flags against the effective flag settings.</summary>
    internal static class PedFlagPool
    {
        /// <summary>
        /// Flag ids for the person. Every flag draws its roll, enabled or not, so changing one flag
        /// leaves the others' outcomes alone. Wanted people roll at double odds, supervised ones at 1.5x.
        /// </summary>
        public static List<string> GenerateFor(string fullName, DateTime dob, bool wanted, bool onParole, bool onProbation,
            List<Citation> citations, List<Arrest> arrests)
        {
            var rng = PedRecord.SeededRandom(fullName + "|" + dob.ToString("yyyy-MM-dd") + "|flags");
            var charges = (citations ?? new List<Citation>()).Select(c => c.Charge)
                .Concat((arrests ?? new List<Arrest>()).SelectMany(a => a.AllCharges ?? new List<string> { a.PrimaryCharge }))
                .Where(c => !string.IsNullOrEmpty(c)).ToList();
            var result = new List<string>();
            foreach (var f in PedFlagSettingsStore.EffectiveSettings())
            {
                int roll = rng.Next(100);
                if (!f.Enabled) continue;
                if (f.TriggerType == "History" && !charges.Any(c => (f.TriggerKeywords ?? new List<string>())
                        .Any(k => c.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))) continue;
                int odds = f.Probability + (wanted ? f.Probability : onParole || onProbation ? f.Probability / 2 : 0);
                if (roll < odds) result.Add(f.Id);
            }
            return result;
        }
    }
}
