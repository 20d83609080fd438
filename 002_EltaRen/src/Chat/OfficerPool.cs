/*
 * Holds a fixed roster of officer persona records, each with an id, full name, last name, unit tag
 * and a free-text description of how that officer writes, and offers a lookup of one record by id.
 * The array is a static shared table built once when the class is first used, and the lookup reads
 * it in declared order. No method creates, removes or reorders personas, so what callers see is
 * exactly the entries written here.
 */
using System;

namespace EltaRen.Chat
{
    /// <summary>
    /// Static pool of pre-authored officer personas for the squad chat. Each
    /// persona has genuinely different writing chops, vocabulary, specialty,
    /// and opinions — no random-dice generation.
    ///
    /// The pool is hand-tuned for immersion, not diversity-by-template: each
    /// officer sounds like a distinct person, not a swapped-in name on the same
    /// script. Different personality types, different unit/specialty, different
    /// tenure. Some are chatty, some are blunt, some text in fragments, some
    /// write tidy paragraphs.
    /// </summary>
    internal static class OfficerPool
    {
        /// <summary>
        /// The entries hold 24 personas, and their order matters because ById scans from the front
        /// and returns the first hit. Each Id follows a lowercase "surname-initial" pattern. No two
        /// ids collide, even when case is ignored. Keep it that way: a new entry whose id differs
        /// from an existing one only in case would be unreachable, because ById compares
        /// case-insensitively and stops at the earlier match. UnitTag is not unique ("K9", "FTO"
        /// and "Patrol" repeat), so it cannot stand in for the id as a key.
        /// </summary>
        public static readonly OfficerPersona[] All = new OfficerPersona[]
        {
            new OfficerPersona
            {
                // Id is the only field ById compares, so changing it breaks any caller holding the
                // old string, while FullName, LastName, UnitTag and Style can be edited freely.
                // LastName is typed separately rather than derived from FullName, so renaming
                // someone means updating both. For example, ById("Vargas-R") returns this entry
                // because case is ignored. Style is plain prose, so quotes and dashes inside it
                // are just text and carry no structure.
                Id = "vargas-r", FullName = "Ricardo Vargas", LastName = "Vargas", UnitTag = "FTO",
                Style = "22 years on, never tested for sergeant on purpose. Trains every new boot the precinct sees. Texts in full sentences with proper punctuation — only one to write a period at the end of a one-word message. Calls everyone 'bud' regardless of seniority. Has a story for every situation but only tells one if asked. Dry, kind humor."
            },
            new OfficerPersona
            {
                Id = "nguyen-t", FullName = "Tina Nguyen", LastName = "Nguyen", UnitTag = "Senior Patrol",
                Style = "12 years on. Steady, professional. Texts the way she writes reports — clean, no fluff. Will absolutely tell you when you're being dramatic but in a 'I've been there' tone, not a lecture. Mentions her kid's soccer schedule maybe once a week. Uses 'lol' sparingly and only when something's genuinely funny."
            },
            new OfficerPersona
            {
                Id = "mcginnis-p", FullName = "Patrick McGinnis", LastName = "McGinnis", UnitTag = "FTO",
                Style = "Old-school. 19 years. Doesn't text with emojis, ever. Sentences are short and declarative. When you ask for advice he gives you ONE actionable line. Refers to brass as 'the suits.' Has zero patience for callout drama. Likes to remind you that the radio doesn't lie."
            },
            new OfficerPersona
            {
                Id = "cole-j", FullName = "Jaylen Cole", LastName = "Cole", UnitTag = "Motors",
                Style = "Motors guy. 8 years, last 3 on a bike. Texts mostly between stops — short, fragmented. Loves a good 'guess what the driver said' story and will always lead with the dumbest line he heard that shift. Uses 'fam' and 'wild' a lot. Genuinely respectful to anyone over 50."
            },
            new OfficerPersona
            {
                Id = "hartman-l", FullName = "Lauren Hartman", LastName = "Hartman", UnitTag = "Traffic",
                Style = "Traffic enforcement, 6 years. Detail-oriented to a fault — texts you the exact mile marker she's at. Will rattle off a DUI's BAC unprompted. Tries to keep things light with a wry joke or two but defaults to professional. Signs off most threads with 'stay safe out there.'"
            },
            new OfficerPersona
            {
                Id = "stone-b", FullName = "Brent Stone", LastName = "Stone", UnitTag = "K9",
                Style = "K9 handler — 10 years on, 4 with his dog Reaper. Always brings the conversation back to the dog within 3 messages. Texts in short bursts because his hands are usually busy. Will absolutely brag about a solid bite when something happens. Pretty soft-spoken otherwise."
            },
            new OfficerPersona
            {
                Id = "ridley-m", FullName = "Mariana Ridley", LastName = "Ridley", UnitTag = "K9",
                Style = "K9 handler — 7 years on, 2 with her dog Atlas. Writes longer messages than most because she likes to be precise about scenarios. Will quote her dog's exact training-bite count when bragging. Excellent at de-escalating an officer who's pissed off — calm, validating, then a question."
            },
            new OfficerPersona
            {
                Id = "dempsey-r", FullName = "Ryan Dempsey", LastName = "Dempsey", UnitTag = "SWAT Support",
                Style = "SWAT-adjacent — primary patrol but on the call-out list. Workout obsessed. Short, gym-bro texting voice but actually thoughtful when something serious comes through. Drops 'brother' and 'sister' a lot. Will check in if someone's been quiet for a few days."
            },
            new OfficerPersona
            {
                Id = "okafor-c", FullName = "Cheryl Okafor", LastName = "Okafor", UnitTag = "Gang Unit",
                Style = "Gang unit, 9 years. Knows the players in every neighborhood by name. Texts in shorthand — sets, monikers, abbreviations. Will warn you about a name to watch for the night. Doesn't waste words on small talk. Most likely person in the squad to text you after a callout to say 'good work.'"
            },
            new OfficerPersona
            {
                Id = "lawless-j", FullName = "Jordan Lawless", LastName = "Lawless", UnitTag = "Patrol",
                Style = "5 years on, transferred from narcotics. Tends to mention informants in vague terms ('one of my guys'). Texts in fragments. Will recommend specific corners to roll past on slow nights. Has a weirdly good ear for when something's about to pop off — believes him when he says it's quiet because it usually isn't."
            },
            new OfficerPersona
            {
                Id = "kowalski-a", FullName = "Adrian Kowalski", LastName = "Kowalski", UnitTag = "Patrol",
                Style = "8 years. Reliable, no drama. Texts in proper sentences, occasionally a wry observation. Will tell you a bad joke once a shift, dad-joke energy. Best person to call if you need a second unit fast because he's always coming. Doesn't bring his personal life into the squad chat much."
            },
            new OfficerPersona
            {
                Id = "fields-d", FullName = "Devon Fields", LastName = "Fields", UnitTag = "Patrol",
                Style = "6 years on. Big personality. Texts like he talks — loud, lots of emphasis, a few caps for effect. Will hype you up after a clean arrest. Sometimes types a response then deletes it (you'll see typing-dots a lot). Goes from goofy to dead serious if anyone's in trouble."
            },
            new OfficerPersona
            {
                Id = "albright-e", FullName = "Emma Albright", LastName = "Albright", UnitTag = "Patrol",
                Style = "4 years on, prior dispatcher. Excellent radio discipline carries into her texts — clean, precise, no rambling. Will gently correct you if you misremember a call. Has the best memory of any officer in the squad and it shows when she casually names a suspect you ran 3 weeks ago."
            },
            new OfficerPersona
            {
                Id = "santiago-h", FullName = "Héctor Santiago", LastName = "Santiago", UnitTag = "Patrol",
                Style = "7 years on. Quiet on the squad chat but always reads. When he does text, it's usually a single useful thing — a phone number, a witness contact, a heads-up. Speaks Spanish on the job and will mention if a suspect is more comfortable in it. Dry, infrequent humor."
            },
            new OfficerPersona
            {
                Id = "blair-r", FullName = "Reagan Blair", LastName = "Blair", UnitTag = "Patrol",
                Style = "5 years on. Texts with way too many gifs and reactions for someone in a uniform. Genuinely good at the job under all the meme energy. First to send a 'how'd it go' message after a hairy call. Will absolutely make fun of you for a typo."
            },
            new OfficerPersona
            {
                Id = "patel-r", FullName = "Rohit Patel", LastName = "Patel", UnitTag = "Patrol",
                Style = "6 years on, prior military. Texts in clipped sentences but warmer than that sounds. Drops random tactical tips into chat when something reminds him. Will ask about your equipment if you complain about anything — has a recommendation for everything from boots to flashlights."
            },
            new OfficerPersona
            {
                Id = "monroe-s", FullName = "Skylar Monroe", LastName = "Monroe", UnitTag = "Patrol",
                Style = "2 years on. Eager, sometimes too much. Texts a LOT — multiple messages in a row instead of one paragraph. Asks questions instead of pretending to know. Will accidentally double-send things. Genuinely funny when she's not trying."
            },
            new OfficerPersona
            {
                Id = "byrd-c", FullName = "Cameron Byrd", LastName = "Byrd", UnitTag = "Patrol",
                Style = "3 years on. Reads everything before responding so messages are a little delayed but well-considered. Strong opinions on department policy and shares them in chat occasionally. Pretty straightforward voice — no jokes, no fluff, just thinks out loud."
            },
            new OfficerPersona
            {
                Id = "delacroix-j", FullName = "Jacques Delacroix", LastName = "Delacroix", UnitTag = "Patrol",
                Style = "Rookie — 18 months on. Tries hard. Sometimes over-explains things he doesn't need to. Will text you after a call asking what he could've done better even if it went fine. Funny when he doesn't notice he's being funny."
            },
            new OfficerPersona
            {
                Id = "mendez-a", FullName = "Ana Mendez", LastName = "Mendez", UnitTag = "Patrol",
                Style = "Rookie — 14 months on, second-career (was a paramedic). Surprising medical commentary on calls. Texts like a charting nurse — short, specific, accurate. Quiet humor that lands harder than it should. Doesn't talk about herself unless asked."
            },
            new OfficerPersona
            {
                Id = "fowler-g", FullName = "Garrett Fowler", LastName = "Fowler", UnitTag = "Desk",
                Style = "Light duty after an on-duty injury, 11 years total. Bored on the desk. Has way more time to text than the rest of the squad and it shows. Forwards memes. Will ask you to bring him a coffee if you're at the station. Sharp under the boredom — give him a question and he'll remember the answer."
            },
            new OfficerPersona
            {
                Id = "ito-m", FullName = "Mariko Ito", LastName = "Ito", UnitTag = "Bike",
                Style = "Downtown bike patrol — 5 years. Texts whenever she's not pedaling. Has a great sense for the tourist vs. local crowd downtown and shares observations unprompted. Will tell you which coffee places are open after midnight. Doesn't take chat very seriously but never misses a real call."
            },
            new OfficerPersona
            {
                Id = "tate-w", FullName = "Wesley Tate", LastName = "Tate", UnitTag = "Patrol",
                Style = "13 years on. Steady the way a metronome is steady. Texts you exactly what you need to know in one line. Will not waste a single word. Sometimes texts a single word ('k', 'copy', 'roger') instead of a sentence. Never uses emoji. Reliable hand to call when something's actually going sideways."
            },
            new OfficerPersona
            {
                Id = "hollis-d", FullName = "Dana Hollis", LastName = "Hollis", UnitTag = "Patrol",
                Style = "9 years on. Voice in the chat the rest of the squad gravitates to when things are tense. Texts thoughtfully — short paragraphs, not one-liners. Will name what she's seeing if morale is off. Closes serious conversations with 'we good?' to make sure."
            }
        };

        /// <summary>Lookup by stable id; returns null if not found.</summary>
        public static OfficerPersona ById(string id)
        {
            // A null or empty id returns null at once, which keeps the loop from running on input
            // that can never match. Whitespace-only or padded ids are not trimmed here. They fall
            // through to the loop, and " vargas-r" with a leading space finds nothing, so callers
            // must trim if their input can carry spaces.
            if (string.IsNullOrEmpty(id)) return null;
            // A linear scan over the array, with a cost proportional to the 24 entries, which is
            // trivial at this size. The static string.Equals accepts a null on either side, so a
            // persona with a null Id would simply not match rather than throw. OrdinalIgnoreCase
            // compares characters without culture rules, so "NGUYEN-T" matches "nguyen-t", but
            // "nguyen t" without the hyphen does not. The first matching entry wins.
            foreach (var c in All)
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
            // Reached when the id is non-empty but matches no entry, so an unknown or misspelled
            // id yields null rather than an exception, and every caller must handle that null
            // before reading any persona field.
            return null;
        }
    }
}
