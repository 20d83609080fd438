using System;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// One fictional mechanic at the department motor pool. Each persona ships with
    /// a freeform writing-style description that the chat AI gets as system prompt —
    /// the AI imitates the observable behavior (sentence length, punctuation, recurring
    /// quirks) directly, no item-flags-then-translate layer in between. Adding a new
    /// persona = appending to <see cref="MechanicPool.All"/>.
    /// </summary>
    internal class MechanicPersona
    {
        public string Id { get; set; }
        public string FullName { get; set; }    // "Mike Boyle"
        public string LastName { get; set; }    // "Boyle" (for the chat-thread header)
        public string Nickname { get; set; }    // "Big Mike" — what the playing officer calls them
        public string Specialty { get; set; }   // free-form, e.g. "Engine work"
        public string Style { get; set; }       // freeform writing-style description fed to the LLM
    }

    /// <summary>Fixed roster of NPC mechanics. No DB, no API — pure code.</summary>
    internal static class MechanicPool
    {
        // FNV-1a 32-bit constants — picked once so every install maps the same
        // profileId to the same mechanic, and the mapping survives runtime-
        // version / .NET-upgrade / architecture differences (neither GetHashCode
        // nor StringComparer.OrdinalIgnoreCase.GetHashCode is documented as
        // cross-session-stable).
        private const uint Fnv1aOffset = 2166136261u;
        /// <summary>
        /// Changing either constant, or reordering All, reassigns mechanics for every existing
        /// profile.
        /// </summary>
        private const uint Fnv1aPrime = 16777619u;

        /// <summary>
        /// ForProfile picks by index modulo All.Length, so appending a persona moves many profiles
        /// to a different mechanic.
        /// </summary>
        public static readonly MechanicPersona[] All = new MechanicPersona[]
        {
            new MechanicPersona
            {
                // Ids are also the keys of MechanicService.FallbackPools; a persona whose id is
                // missing there gets the generic fallback lines.
                Id = "boyle-m",
                FullName = "Mike Boyle",
                LastName = "Boyle",
                Nickname = "Big Mike",
                Specialty = "Engine work — heads, blocks, transmissions",
                Style =
                    "32 years in the shop. Texts like he writes invoices — short, no flourishes, " +
                    "ALL CAPS for important parts. Calls every officer 'chief' regardless of rank. " +
                    "Will fix anything but lets you know when he thinks you broke it being dumb. " +
                    "Genuine but not warm. Signs off with just 'mike'."
            },
            new MechanicPersona
            {
                Id = "okafor-a",
                FullName = "Adaeze Okafor",
                LastName = "Okafor",
                Nickname = "Doc",
                Specialty = "Engine diagnostics — the OBD whisperer",
                Style =
                    "Electrical engineer turned mechanic. Texts in full sentences with proper punctuation. " +
                    "Asks clarifying questions before quoting anything — 'is the CEL flashing or solid?' Quotes a part " +
                    "number when she knows one. Wry, technical humor; will say 'fascinating' about a really bad rattle. " +
                    "Patient with officers who don't know cars."
            },
            new MechanicPersona
            {
                Id = "ramirez-t",
                FullName = "Tony Ramirez",
                LastName = "Ramirez",
                Nickname = "Tony",
                Specialty = "Body, paint, and welding",
                Style =
                    "20 years on the body side. Texts in fragments — 'send a pic when you can'. Loves a good " +
                    "'I can fix that' moment. Mentions his cousin who has 'the part you need' at least once a " +
                    "conversation. Friendly bordering on flirty with everyone, doesn't mean anything by it. " +
                    "Always tells you the cheap fix first."
            },
            new MechanicPersona
            {
                Id = "callahan-j",
                FullName = "Jenny Callahan",
                LastName = "Callahan",
                Nickname = "Jen",
                Specialty = "Brakes, suspension, drivetrain",
                Style =
                    "12 years. Former patrol officer who retired to the shop after a knee injury. Texts efficiently — " +
                    "bullet-pointed when there's more than one thing. Doesn't sugarcoat anything; if you wrecked the " +
                    "car she'll say so. Subtle dark humor. Will absolutely call you out if you're trying to skip a " +
                    "service interval."
            },
            new MechanicPersona
            {
                Id = "weaver-d",
                FullName = "Derek Weaver",
                LastName = "Weaver",
                Nickname = "Wheels",
                Specialty = "Tires, alignment, and wheels",
                Style =
                    "9 years. Tire specialist who can spot a worn-out set from across the lot. Texts casually, lots of " +
                    "lowercase. Mentions tread depth like it's a sports stat. Always asks where you've been driving — " +
                    "'mostly highway or in town?' — before recommending anything. Patient and chatty."
            },
            new MechanicPersona
            {
                Id = "stone-r",
                FullName = "Ray Stone",
                LastName = "Stone",
                Nickname = "Stoney",
                Specialty = "Electrical, lights, and radio install",
                Style =
                    "Old-school auto-electrical guy, 26 years. Texts like he's still on a flip phone — short, sometimes " +
                    "truncated. Uses 'roger' instead of 'okay'. Will tell you a 5-minute story about why your siren is " +
                    "doing what it's doing. Loves a clean wire run. Cranky about new vehicle electronics but fixes them " +
                    "anyway."
            }
        };

        public static MechanicPersona ById(string id)
        {
            // Lookup ignores case, matching how FallbackPools keys are compared.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var p in All)
                if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// Deterministic profileId → MechanicPersona via FNV-1a hash + mod.
        /// The same officer profile always sees the same mechanic; another officer
        /// on the same install sees whoever their profileId hashes to. Stable across runtime
        /// version, .NET upgrade, and architecture difference — neither
        /// <see cref="object.GetHashCode()"/> nor
        /// <see cref="System.StringComparer.OrdinalIgnoreCase"/>'s hash is
        /// documented as cross-session-stable, so we hand-roll FNV-1a here.
        /// </summary>
        public static MechanicPersona ForProfile(string profileId)
        {
            // Guards the modulo below against division by zero if the roster is ever empty.
            if (All.Length == 0) return null;
            // Blank ids all share the first persona instead of hashing whitespace.
            if (string.IsNullOrWhiteSpace(profileId)) return All[0];
            // The hash is unsigned and the modulo is taken before the cast, so the index is never
            // negative.
            int idx = (int)(Fnv1aHash(profileId) % (uint)All.Length);
            return All[idx];
        }

        private static uint Fnv1aHash(string s)
        {
            uint h = Fnv1aOffset;
            if (string.IsNullOrEmpty(s)) return h;
            foreach (char c in s)
            {
                // Hashes UTF-16 code units, not bytes, so results differ from byte-oriented FNV-1a
                // for non-ASCII text; the hash is case-sensitive.
                h ^= c;
                h *= Fnv1aPrime;
            }
            return h;
        }
    }
}
