using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>The parole or probation officer who supervises a ped.</summary>
    internal class ParoleOfficerRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Gender { get; set; }
        public int Age { get; set; }
        public string Agency { get; set; }
        public string County { get; set; }
        /// <summary>"Parole" or "Probation".</summary>
        public string SupervisionType { get; set; }
        public string Badge { get; set; }
        /// <summary>Display form of the officer's work number.</summary>
        public string Phone { get; set; }
        public string Personality { get; set; }
        public string PersonalityDescription { get; set; }
        public string Tenure { get; set; }
        public int Caseload { get; set; }
    }

    /// <summary>
    /// Fixed supervising officers: a ped's name picks one of four officers per supervision type and
    /// county, so several supervisees share an officer and the same ped always gets the same one.
    /// </summary>
    internal static class ParoleOfficerPool
    {
        private static readonly (string Name, string Description)[] Personalities =
        {
            ("by-the-book", "Strict about conditions and paperwork; wants specifics, dates and report numbers."),
            ("burned-out", "Overloaded and tired; short replies, but does the job."),
            ("supportive", "Believes in rehabilitation; asks how the supervisee is doing and gives context."),
            ("hardliner", "Quick to call a violation and ask for a hold; little patience for excuses."),
            ("chatty", "Friendly and talkative; shares background freely."),
        };

        /// <summary>The officer for a supervised ped, or null when the ped is on neither parole nor probation.</summary>
        public static ParoleOfficerRecord ForPed(string fullName, bool onParole, bool onProbation)
        {
            if (string.IsNullOrWhiteSpace(fullName) || (!onParole && !onProbation)) return null;
            string type = onParole ? "Parole" : "Probation";
            var pick = PedRecord.SeededRandom(fullName.Trim().ToLowerInvariant() + "|po");
            string county = pick.Next(10) < 7 ? "Los Santos County" : "Blaine County";
            int slot = pick.Next(4);
            string id = "po-" + type.ToLowerInvariant() + "-" + (county.StartsWith("Blaine") ? "bc" : "lsc") + "-" + slot;

            var rng = PedRecord.SeededRandom(id);
            bool female = rng.Next(2) == 0;
            string name = (female ? StrangerPool.FemaleNames[rng.Next(StrangerPool.FemaleNames.Length)] : StrangerPool.MaleNames[rng.Next(StrangerPool.MaleNames.Length)])
                + " " + StrangerPool.Surnames[rng.Next(StrangerPool.Surnames.Length)];
            int tenure = 2 + rng.Next(22);
            var p = Personalities[rng.Next(Personalities.Length)];
            return new ParoleOfficerRecord
            {
                Id = id,
                Name = name,
                Gender = female ? "Female" : "Male",
                Age = 24 + tenure + rng.Next(10),
                Agency = onParole ? "San Andreas Dept. of Corrections — Division of Adult Parole" : county + " Probation Department",
                County = county,
                SupervisionType = type,
                Badge = (onParole ? "P" : "PR") + rng.Next(1000, 9999),
                Phone = PhonePool.Display(PhonePool.Mint(name, new DateTime(1970, 1, 1).AddDays(slot), PhoneSettingsStore.EffectiveAreaCodes())),
                Personality = p.Name,
                PersonalityDescription = p.Description,
                Tenure = tenure + " years",
                Caseload = onParole ? 40 + rng.Next(50) : 80 + rng.Next(80),
            };
        }
    }

    /// <summary>Reasons the officer can tag a text to a supervising officer with.</summary>
    internal static class PoContactReasons
    {
        public static readonly IReadOnlyList<string> All = new[]
        {
            "Supervisee contacted during a stop",
            "Possible violation of conditions",
            "Supervisee arrested",
            "Verify conditions of supervision",
            "Verify address or employment",
            "Request a hold / warrant",
        };
    }
}
