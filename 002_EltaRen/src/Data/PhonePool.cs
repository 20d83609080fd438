using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EltaRen.Data
{
    /// <summary>
    /// Phone-number pool in NANP shape (10 digits, North America). By default the area
    /// codes are 213, 310, 323 and 818, so numbers read as Southern Californian.
    /// The pool is deterministic per identity: the same name and DOB always give the same
    /// number. Reserved numbers (N11 service codes, the 555 fiction block, a leading 0/1,
    /// all-identical digits) are skipped when a number is minted.
    ///
    /// The player can pick which area codes new numbers use. The live code list comes from
    /// <see cref="PhoneSettingsStore"/> and PhoneRegistry.EnsureNumber passes it in as a
    /// parameter.
    /// </summary>
    internal static class PhonePool
    {
        // Default pool. The first entry is also the fallback code in Mint().
        public static readonly string[] DefaultAreaCodes = { "213", "310", "323", "818" };

        /// <summary>
        /// Deterministic mint for a (name, dob) pair. The same inputs always give the
        /// same number, so a ped you meet twice resolves to the same phone the second time.
        /// The persistent registry (PhoneRegistry) still records each mint so the inbox
        /// can resolve a number back to its owner.
        ///
        /// A null `areaCodes` falls back to the default pool. Passing the player's override
        /// (PhoneSettingsStore.EffectiveAreaCodes()) mints numbers from different area codes.
        /// </summary>
        public static string Mint(string fullName, DateTime dob, IList<string> areaCodes)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return null;
            List<string> codes = NormalizeCodes(areaCodes);
            // The DOB is formatted as yyyy-MM-dd so only the date feeds the hash; two DateTimes on
            // the same day with different times give the same number.
            string identity = fullName.Trim() + "|" + dob.ToString("yyyy-MM-dd");
            // Up to 64 attempts to find a non-reserved candidate. The first try almost always
            // wins, because reserved numbers are a small slice of the keyspace per area code.
            for (int attempt = 0; attempt < 64; attempt++)
            {
                uint hash = HashWithSalt(identity, attempt);
                // The modulo keeps the index in range for any pool size; NormalizeCodes guarantees
                // Count is at least 1, so this never divides by zero.
                string code = codes[(int)(hash % (uint)codes.Count)];
                // The exchange and line take different bit ranges of the hash, shifted by 8 and
                // 17, so they vary independently of the area-code pick, which uses the low bits.
                int exchange = (int)((hash >> 8) % 800) + 200; // 200–999; valid NANP exchange
                int line = (int)((hash >> 17) % 10000);
                // D3 and D4 zero-pad, so the candidate is always exactly 10 digits, for example
                // "310" + "482" + "0057" gives 3104820057.
                string candidate = code + exchange.ToString("D3") + line.ToString("D4");
                // The exchange is at least 200, so the "position 3 is 0 or 1" rule never fires
                // here; rejections come from the 555 block or a reserved area code in the pool.
                if (!IsReserved(candidate)) return candidate;
            }
            // Pathological fallback if all 64 attempts land in reserved keyspace: pin to the
            // first area code's 556-0000.
            return codes[0] + "5560000";
        }

        /// <summary>
        /// Strips non-digits and a leading "1" so the rest of the app compares like with
        /// like. Returns null if the input doesn't reduce to exactly 10 digits.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var sb = new StringBuilder(15);
            foreach (char c in raw)
                if (c >= '0' && c <= '9') sb.Append(c);

            string digits = sb.ToString();
            // Only an 11-digit string with a leading 1 is trimmed, so "+1 (310) 555-0100" becomes
            // 3105550100 while a 12-digit input stays invalid.
            if (digits.Length == 11 && digits[0] == '1')
                digits = digits.Substring(1);

            // Any other length, including input with no digits, returns null rather than a partial
            // number.
            return digits.Length == 10 ? digits : null;
        }

        /// <summary>Format a normalized 10-digit number as (NPA) NXX-XXXX for display.</summary>
        public static string Display(string normalized)
        {
            // Input that is not 10 characters is returned unchanged, so null stays null and odd
            // strings display as they were given.
            if (string.IsNullOrEmpty(normalized) || normalized.Length != 10) return normalized;
            return "(" + normalized.Substring(0, 3) + ") " + normalized.Substring(3, 3) + "-" + normalized.Substring(6, 4);
        }

        /// <summary>True only for a clean 10-digit number that isn't in the reserved keyspace.</summary>
        public static bool IsValid(string normalized)
        {
            if (string.IsNullOrEmpty(normalized) || normalized.Length != 10) return false;
            foreach (char c in normalized)
                if (c < '0' || c > '9') return false;
            return !IsReserved(normalized);
        }

        /// <summary>
        /// Reserved (non-mintable) keyspace:
        ///  – Position 0 ∈ {0,1} (operator / country-code prefix)
        ///  – Position 3 ∈ {0,1} (a real NXX can't start with 0/1)
        ///  – 555 in positions 3–5 (fiction block)
        ///  – 911/411/311/211 in positions 0–2 (service codes that look like area codes)
        ///  – All positions identical (placeholder pattern, e.g. 2222222222)
        /// </summary>
        public static bool IsReserved(string normalized)
        {
            // Malformed input counts as reserved, so callers that only check IsReserved also
            // reject junk.
            if (string.IsNullOrEmpty(normalized) || normalized.Length != 10) return true;
            foreach (char c in normalized)
                if (c < '0' || c > '9') return true;

            if (normalized[0] == '0' || normalized[0] == '1') return true;
            if (normalized[3] == '0' || normalized[3] == '1') return true;
            // This blocks the entire 555 exchange, not only the 0100–0199 range.
            if (normalized.Substring(3, 3) == "555") return true;
            string area = normalized.Substring(0, 3);
            if (area == "911" || area == "411" || area == "311" || area == "211") return true;

            bool allSame = true;
            // The loop starts at 1 and compares each digit with the first, stopping at the first
            // mismatch.
            for (int i = 1; i < 10; i++)
                if (normalized[i] != normalized[0]) { allSame = false; break; }
            if (allSame) return true;

            return false;
        }

        /// <summary>
        /// True for a clean 3-digit area code (digits only, not starting with 0/1).
        /// <see cref="NormalizeCodes"/> uses it to drop junk entries before building the
        /// mint pool. Unlike <see cref="IsReserved"/>, it does not reject area codes it
        /// doesn't recognise, so players can use any area codes they like.
        /// </summary>
        public static bool IsValidAreaCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length != 3) return false;
            foreach (char c in code)
                if (c < '0' || c > '9') return false;
            return code[0] != '0' && code[0] != '1';
        }

        // Cleans a player-supplied area-code list: drops malformed entries and duplicates,
        // and falls back to the default pool if nothing is left (an empty pool would
        // otherwise make Mint() divide by zero). Order is kept, so the first code the
        // player entered stays first.
        private static List<string> NormalizeCodes(IList<string> raw)
        {
            // A null list uses the defaults; entries are trimmed before validation so " 310 " is
            // accepted as 310.
            var cleaned = (raw ?? DefaultAreaCodes)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Where(IsValidAreaCode)
                .Distinct()
                .ToList();
            // A new list is returned so callers never get the shared DefaultAreaCodes array
            // itself.
            return cleaned.Count == 0 ? new List<string>(DefaultAreaCodes) : cleaned;
        }

        // FNV-1a 32-bit + a per-attempt salt suffix. Cheap, stable across versions, no
        // external deps. Salt baked in (not data-driven) so this class can't be reseeded
        // from outside.
        private static uint HashWithSalt(string identity, int attempt)
        {
            uint hash = 2166136261u;
            // Adding the attempt number to the hashed text gives each retry an independent hash
            // for the same identity.
            string data = identity + "|nortabex-eltaren-2026|att=" + attempt.ToString();
            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                // Both the offset basis above and this prime are the standard FNV-1a 32-bit
                // constants; multiplication wraps on overflow since the project does not use
                // checked arithmetic.
                hash *= 16777619u;
            }
            // Final fixed XOR mask.
            hash ^= 0x7C0DA1A0u;
            return hash;
        }
    }
}
