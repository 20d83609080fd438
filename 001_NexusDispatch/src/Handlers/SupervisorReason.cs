/*
 * Pulls the reason out of a spoken supervisor request. Extract drops leading tokens made of
 * callsign words, numbers, phonetic letters, dispatch addresses and fillers. It then removes the
 * first phrase asking for a supervisor and strips a connector such as "for a" or "because of" from
 * the start of what remains. Finally it trims punctuation and collapses spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NexusDispatch.Handlers
{
    internal static class SupervisorReason
    {
        /// <summary>
        /// Words skipped only while they lead the transcript; the same words later in the sentence
        /// are kept.
        /// </summary>
        private static readonly HashSet<string> LeadingNoise = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "zero", "oh", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "niner",
            "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
            "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred",
            "adam", "boy", "charles", "charlie", "david", "edward", "frank", "george", "henry", "ida",
            "john", "king", "lincoln", "mary", "nora", "ocean", "paul", "queen", "robert", "sam",
            "tom", "union", "victor", "william", "xray", "young", "zebra", "alpha", "bravo", "delta",
            "echo", "foxtrot", "golf", "hotel", "india", "juliet", "juliett", "kilo", "lima", "mike",
            "november", "oscar", "papa", "quebec", "romeo", "sierra", "tango", "uniform", "whiskey",
            "yankee", "zulu",
            "dispatch", "dispatcher", "control", "com", "comm", "hq", "headquarters", "base", "station",
            "to", "this", "is", "hey", "yeah", "uh", "um", "come", "in"
        };

        /// <summary>
        /// The verb part and the trailing location or urgency phrases are optional, so a bare
        /// supervisor word also matches.
        /// </summary>
        private static readonly Regex RequestPhrase = new Regex(
            @"\b(?:request(?:ing)?|send(?:ing)?|get(?:ting)?|need(?:ing)?|want(?:ing)?|roll(?:ing)?|give|have|put\s+in(?:\s+for)?|call(?:ing)?(?:\s+(?:for|out))?|for|i\s+need|i'?d\s+like|i\s+would\s+like|can\s+i\s+(?:get|have)|may\s+i|let\s+me\s+get)?\s*(?:me|us)?\s*(?:a|an|the)?\s*(?:supervisors?|sergeants?|sgt\.?|sarge|supe|white\s*shirt|watch\s*commander|w\.?\s*c\.?|boss|brass)\b(?:\s*,?\s*(?:on\s+scene|to\s+my\s+(?:location|scene|twenty|20|position|spot|status)|out\s+here|over\s+here|to\s+me|here|code\s*(?:2|two|3|three)|asap|right\s+now|please|when\s+you\s+can|if\s+(?:you\s+can|available))\b)*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex LeadingConnector = new Regex(
            @"^\s*[,\-:;]*\s*(?:for\s+(?:an?\s+)?|on\s+|re\s+|regarding\s+|about\s+|because\s+(?:of\s+)?|'?cause\s+|due\s+to\s+|i\s+have\s+(?:an?\s+)?|i'?ve\s+got\s+(?:an?\s+)?|i\s+got\s+(?:an?\s+)?|we\s+have\s+(?:an?\s+)?|we'?ve\s+got\s+(?:an?\s+)?|got\s+(?:an?\s+)?|there'?s\s+(?:an?\s+)?|there\s+is\s+(?:an?\s+)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex WordSplit = new Regex(@"\s+", RegexOptions.Compiled);

        private static readonly Regex NonAlnum = new Regex(@"[^A-Za-z0-9]+", RegexOptions.Compiled);

        public static string Extract(string transcript, string callsign)
        {
            if (string.IsNullOrWhiteSpace(transcript)) return "";

            var lead = new HashSet<string>(LeadingNoise, StringComparer.OrdinalIgnoreCase);
            // Each alphanumeric part of the callsign joins a per-call copy of the skip set,
            // leaving the shared set unchanged.
            if (!string.IsNullOrWhiteSpace(callsign))
            {
                foreach (var part in Regex.Split(callsign, @"[^A-Za-z0-9]+"))
                {
                    if (!string.IsNullOrEmpty(part)) lead.Add(part);
                }
            }

            var tokens = WordSplit.Split(transcript.Trim()).Where(w => w.Length > 0).ToList();
            int i = 0;
            while (i < tokens.Count && IsPreambleToken(tokens[i], lead)) i++;

            string core = string.Join(" ", tokens.Skip(i));
            // Only the first match is replaced, and with a space so the words around it stay
            // apart. Example: with callsign 1-ADAM-12, "Dispatch, 1-Adam-12, requesting a
            // supervisor on scene for a use of force" loses its first two tokens, then "requesting
            // a supervisor on scene", then the leading "for a", giving "use of force".
            core = RequestPhrase.Replace(core, " ", 1);
            core = LeadingConnector.Replace(core, "");
            core = core.Trim().Trim(',', '.', '!', '?', ';', ':', '-', ' ').Trim();
            core = WordSplit.Replace(core, " ").Trim();
            // Results shorter than two characters, such as when the transcript held only preamble
            // and the request, come back as an empty string.
            return core.Length < 2 ? "" : core;
        }

        private static bool IsPreambleToken(string token, HashSet<string> lead)
        {
            // A token counts as preamble when every alphanumeric piece is a skip word or all
            // digits, so "1-Adam-12," qualifies. A token with no alphanumeric piece, such as a
            // lone dash, is skipped too.
            string[] parts = NonAlnum.Split(token).Where(x => x.Length > 0).ToArray();
            if (parts.Length == 0) return true;

            foreach (var part in parts)
            {
                string p = part.ToLowerInvariant();
                if (lead.Contains(p)) continue;
                if (p.All(char.IsDigit)) continue;
                return false;
            }

            return true;
        }
    }
}
