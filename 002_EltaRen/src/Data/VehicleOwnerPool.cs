using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>How a registered owner answers the officer's texts.</summary>
    internal class VehicleOwnerPersona
    {
        public string Id { get; set; }
        public string FullName { get; set; }
        public string LastName { get; set; }
        public string Archetype { get; set; }
        public string ArchetypeDescription { get; set; }
        public string OccupationHint { get; set; }
        public string VehicleRelationship { get; set; }
        public bool Cooperative { get; set; }
    }

    /// <summary>Fixed personas for registered owners: the same owner name always gives the same persona.</summary>
    internal static class VehicleOwnerPool
    {
        private static readonly (string Archetype, string Description, bool Cooperative)[] Archetypes =
        {
            ("cooperative", "Friendly and straightforward; answers questions and wants to help.", true),
            ("defensive", "Suspicious of police; wants to know why before saying anything.", false),
            ("busy", "At work and short on time; brief replies, wants it over with.", true),
            ("confused", "Caught off guard; not sure what the officer is talking about.", true),
            ("evasive", "Gives vague answers and avoids committing to anything.", false),
            ("worried", "Anxious something bad happened to the car or to whoever was driving it.", true),
            ("hostile", "Dislikes police, brings up lawyers and rights early.", false),
        };

        private static readonly string[] Occupations = { "retail manager", "nurse", "electrician", "software developer", "restaurant owner", "real estate agent", "teacher", "construction foreman", "rideshare driver", "accountant", "retired", "college student" };

        private static readonly string[] Relationships =
        {
            "your daily driver, nobody else drives it",
            "you share it with your spouse",
            "your teenage kid drives it most days",
            "you lend it to friends now and then",
            "it sits parked most of the week; you barely use it",
            "you sold it recently but the paperwork may not have gone through",
            "your roommate borrows it regularly",
        };

        /// <summary>The persona for an owner name, or null for a blank name.</summary>
        public static VehicleOwnerPersona ForOwner(string ownerName)
        {
            if (string.IsNullOrWhiteSpace(ownerName)) return null;
            var name = ownerName.Trim();
            var rng = PedRecord.SeededRandom(name.ToLowerInvariant() + "|owner");
            var a = Archetypes[rng.Next(Archetypes.Length)];
            return new VehicleOwnerPersona
            {
                Id = "owner-" + rng.Next().ToString("x8"),
                FullName = name,
                LastName = name.Split(' ').Last(),
                Archetype = a.Archetype,
                ArchetypeDescription = a.Description,
                OccupationHint = Occupations[rng.Next(Occupations.Length)],
                VehicleRelationship = Relationships[rng.Next(Relationships.Length)],
                Cooperative = a.Cooperative,
            };
        }
    }

    /// <summary>Reasons the officer can tag a text to an owner with.</summary>
    internal static class OwnerContactReasons
    {
        public static readonly IReadOnlyList<string> All = new[]
        {
            "Vehicle involved in an incident",
            "Vehicle found abandoned",
            "Vehicle recovered / towed",
            "Verify who was driving",
            "Parking or obstruction complaint",
            "Request in-person meetup",
        };
    }
}
