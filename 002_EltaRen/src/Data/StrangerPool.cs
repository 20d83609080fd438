using System;

namespace EltaRen.Data
{
    /// <summary>Fixed civilian personas behind phone numbers no known person owns, plus the shared name pools.</summary>
    internal static class StrangerPool
    {
        internal static readonly string[] MaleNames = { "James", "Michael", "Robert", "David", "Daniel", "Carlos", "Jose", "Anthony", "Kevin", "Brian", "Jason", "Marcus", "Tyrone", "Luis", "Eric", "Steven", "Trevor", "Frank", "Derek", "Sean", "Victor", "Andre", "Paul", "Greg" };
        internal static readonly string[] FemaleNames = { "Mary", "Jennifer", "Linda", "Maria", "Jessica", "Sarah", "Ashley", "Emily", "Michelle", "Amanda", "Rosa", "Tanisha", "Karen", "Nicole", "Laura", "Stephanie", "Rachel", "Angela", "Lucia", "Denise", "Megan", "Tracey", "Holly", "Vanessa" };
        internal static readonly string[] Surnames = { "Smith", "Johnson", "Williams", "Brown", "Garcia", "Martinez", "Rodriguez", "Lopez", "Hernandez", "Davis", "Miller", "Wilson", "Anderson", "Thomas", "Jackson", "White", "Harris", "Clark", "Lewis", "Walker", "Young", "King", "Nguyen", "Kim", "Patel", "Reyes", "Cruz", "Turner", "Phillips", "Campbell" };

        private static readonly (string Archetype, string Description)[] Archetypes =
        {
            ("cooperative", "Friendly and helpful; answers questions plainly and wants to help."),
            ("confused", "Unsure why police would text; asks a lot of clarifying questions."),
            ("busy", "At work and distracted; short replies, wants to get this over with."),
            ("defensive", "Suspicious of police contact; asks why they're being contacted before saying much."),
            ("polite-skeptic", "Courteous but wants proof this is really the police before sharing anything."),
            ("bored", "Has time on their hands; chatty and a little too curious."),
        };

        private static readonly string[] Occupations = { "retail cashier", "delivery driver", "nurse", "line cook", "office administrator", "construction worker", "college student", "real estate agent", "mechanic", "bartender", "retired teacher", "warehouse worker" };

        /// <summary>The persona for a normalised 10-digit number, or null for no number.</summary>
        public static StrangerPersona ForPhone(string normalizedPhone)
        {
            if (string.IsNullOrWhiteSpace(normalizedPhone)) return null;
            var rng = PedRecord.SeededRandom(normalizedPhone + "|stranger");
            bool female = rng.Next(2) == 0;
            var first = female ? FemaleNames[rng.Next(FemaleNames.Length)] : MaleNames[rng.Next(MaleNames.Length)];
            var last = Surnames[rng.Next(Surnames.Length)];
            var a = Archetypes[rng.Next(Archetypes.Length)];
            return new StrangerPersona
            {
                Id = "stranger-" + normalizedPhone,
                Phone = normalizedPhone,
                FullName = first + " " + last,
                LastName = last,
                Gender = female ? "Female" : "Male",
                Archetype = a.Archetype,
                ArchetypeDescription = a.Description,
                OccupationHint = Occupations[rng.Next(Occupations.Length)],
            };
        }
    }
}
