using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EltaRen.Integration
{
    /// <summary>
    /// Managed-only StopThePed metadata tag parser.
    ///
    /// StopThePed packs search results as comma-separated items, each
    /// prefixed with a single colour tag (e.g. `~o~Weapon~s~` or
    /// `~r~heroin~s~`).
    ///
    /// Owns:
    ///   - splitting "~g~cash~s~,~r~heroin~s~" into ["cash","heroin"]
    ///   - content-only strip from payloads like
    ///     "output:~o~WEAPONS~s~,~o~RIFLE, AK-47~s~" for diff comparison
    ///   - heuristic category guess (Weapon/Drug/Currency/Paraphernalia/Property)
    /// </summary>
    internal static class StpMetadataParser
    {
        /// <summary>
        /// One entry per non-empty comma-separated piece; Name is never empty or whitespace.
        /// </summary>
        internal class ParsedItem
        {
            public string Name;       // stripped of all ~x~ tags, trimmed
            public string Color;      // colour letter as string ("o","r","g"), null when none
            public string SuggestedCategory; // Weapon / Drug / Currency / Paraphernalia / Property / Other
        }

        // Match single-letter colour tags '~x~'. The closing '~s~' is matched
        // too and resets the current colour.
        private static readonly Regex _colorOpen    = new Regex(@"~([a-zA-Z])~", RegexOptions.Compiled);
        /// <summary>
        /// Unlike _colorOpen this also matches multi-letter tags such as "~ab~", so stripping
        /// removes tags Parse does not treat as colour changes.
        /// </summary>
        private static readonly Regex _colorAny     = new Regex(@"~[a-zA-Z]+~",  RegexOptions.Compiled);

        /// <summary>
        /// Split a raw StopThePed metadata string into typed items.
        /// Each colour tag applies to the text that follows it, until
        /// the next tag.
        ///
        /// Example: "~g~cash~s~,~r~heroin~s~"  →
        ///   [ {Name="cash", Color="g", Suggested="Currency"},
        ///     {Name="heroin", Color="r", Suggested="Drug"} ]
        /// </summary>
        public static List<ParsedItem> Parse(string raw)
        {
            var list = new List<ParsedItem>();
            if (string.IsNullOrWhiteSpace(raw)) return list;

            // i always sits just past the last consumed tag, so each loop iteration advances and
            // the loop ends.
            int i = 0;
            string currentColor = null;

            while (i < raw.Length)
            {
                // Match(raw, i) scans from i, so tags already consumed are not found again.
                var m = _colorOpen.Match(raw, i);
                int start = i;
                int end   = m.Success ? m.Index : raw.Length;
                string chunk = raw.Substring(start, end - start);

                // The text before the next tag is parsed with the colour of
                // the tag that preceded it (none at the very start).
                if (!string.IsNullOrWhiteSpace(chunk))
                {
                    // Commas split items within one colour run, so "~o~RIFLE, AK-47~s~" yields
                    // "RIFLE" and "AK-47" as two orange items.
                    foreach (var piece in chunk.Split(','))
                    {
                        // Each piece is stripped again because multi-letter tags are not
                        // boundaries and can remain inside a chunk.
                        var stripped = StripAllColorTags(piece).Trim();
                        if (string.IsNullOrEmpty(stripped)) continue;
                        list.Add(new ParsedItem
                        {
                            Name = stripped,
                            Color = currentColor,
                            SuggestedCategory = ClassifyCategory(stripped, currentColor),
                        });
                    }
                }

                // No tag is left, so the tail chunk above was the last one.
                if (!m.Success) break;
                // New colour applies to next chunk; record it, then continue.
                string newColor = m.Groups[1].Value.ToLowerInvariant();
                // "~s~" clears the colour, so text after it carries Color = null; upper-case tags
                // are lowered, so "~O~" and "~o~" both give "o".
                currentColor = newColor == "s" ? null : newColor;
                i = m.Index + m.Length;
            }

            return list;
        }

        /// <summary>
        /// Strip every ~x~ tag including closing tilde markers, so diffs
        /// don't trip on colour codes that come and go.
        /// </summary>
        public static string StripAllColorTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return _colorAny.Replace(s, "");
        }

        /// <summary>
        /// Content-level equality: returns true if two strings resolve to
        /// the same tag-stripped, trimmed text, ignoring case.
        /// </summary>
        public static bool ContentEquals(string a, string b)
        {
            string x = StripAllColorTags(a ?? "").Trim();
            string y = StripAllColorTags(b ?? "").Trim();
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Classify a stripped, cleaned item string into an evidence category
        /// label. This is intentionally keyword-based.
        /// </summary>
        public static string ClassifyCategory(string itemName, string color)
        {
            // Null or blank names go to "Other", the only path that returns it.
            if (string.IsNullOrWhiteSpace(itemName)) return "Other";
            string n = itemName.ToLowerInvariant();

            // Order decides ties: a name matching several lists takes the first, so "drug money"
            // is Drug and "gun cash" is Weapon.
            if (HasWeaponKeyword(n)) return "Weapon";
            if (HasDrugKeyword(n))   return "Drug";
            // "$" and "bill" match anywhere in the name, so "$250" and "billfold" both count as
            // Currency.
            if (HasCurrencyKeyword(n))   return "Currency";
            if (HasParaphernaliaKeyword(n)) return "Paraphernalia";
            // Anything unmatched becomes Property, including unknown items.
            return "Property"; // default
        }

        private static bool HasWeaponKeyword(string n)
        {
            // Substring matching, not whole words: "sig" also hits "signal" and "clip" hits
            // "eclipse".
            return n.Contains("gun") || n.Contains("pistol") || n.Contains("revolver")
                || n.Contains("rifle") || n.Contains("shotgun") || n.Contains("smg")
                || n.Contains("ak-47") || n.Contains("ak47") || n.Contains("ar-15") || n.Contains("ar15")
                || n.Contains("uzi") || n.Contains("mp5") || n.Contains("glock")
                || n.Contains("beretta") || n.Contains("colt") || n.Contains("sig")
                || n.Contains("magnum") || n.Contains("firearm") || n.Contains("weapon")
                || n.Contains("ammo") || n.Contains("ammunition") || n.Contains("magazine")
                || n.Contains("clip") || n.Contains("knife") || n.Contains("machete")
                || n.Contains("blade") || n.Contains("sword") || n.Contains("baton")
                || n.Contains("brass knuck") || n.Contains("knuckle");
        }

        private static bool HasDrugKeyword(string n)
        {
            // Short keys match inside other words too, e.g. "acid" in "battery acid" and "oxy" in
            // "oxygen tank".
            return n.Contains("cocaine") || n.Contains("coke") || n.Contains("heroin")
                || n.Contains("meth") || n.Contains("marijuana") || n.Contains("weed")
                || n.Contains("cannabis") || n.Contains("hash") || n.Contains("ecstasy")
                || n.Contains("mdma") || n.Contains("lsd") || n.Contains("acid")
                || n.Contains("opium") || n.Contains("fentanyl") || n.Contains("oxy")
                || n.Contains("xanax") || n.Contains("pill") || n.Contains("crack")
                || n.Contains("crystal") || n.Contains("dope") || n.Contains("substance")
                || n.Contains("drug") || n.Contains("powder") || n.Contains("baggie")
                || n.Contains("blunt") || n.Contains("joint");
        }

        private static bool HasCurrencyKeyword(string n)
        {
            return n.Contains("$") || n.Contains("cash") || n.Contains("dollar")
                || n.Contains("bill") || n.Contains("wallet") || n.Contains("money");
        }

        private static bool HasParaphernaliaKeyword(string n)
        {
            // Only reached after the drug check, so "crack pipe" is Drug, not Paraphernalia.
            return n.Contains("pipe") || n.Contains("bong") || n.Contains("syringe")
                || n.Contains("needle") || n.Contains("rolling paper") || n.Contains("lighter")
                || n.Contains("grinder") || n.Contains("scale") || n.Contains("dab")
                || n.Contains("vape");
        }
    }
}
