using System;
using EltaRen.Core;

namespace EltaRen.Chat
{
    /// <summary>
    /// Maps the player's chosen department onto the title used when addressing
    /// the player in chat (and referring to themselves in DMs). Patrol officers
    /// are titled "Officer"; highway patrol is "Trooper"; sheriff's departments
    /// are "Deputy"; the title can also be overridden manually.
    /// </summary>
    internal static class OfficerTitle
    {
        /// <summary>
        /// This value is also the result for a blank or unrecognised department and for any
        /// department that maps to "Officer". Changing it therefore changes the fallback as well as
        /// those explicit mappings.
        /// </summary>
        public const string DefaultTitle = "Officer";

        /// <summary>
        /// Trooper / Deputy / Agent / etc. Falls back to the default title when
        /// the department isn't a recognized law-enforcement code.
        /// </summary>
        public static string FromDepartment(string deptCode)
        {
            // A null, empty or whitespace-only code gets the default title rather than reaching
            // the switch.
            if (string.IsNullOrWhiteSpace(deptCode)) return DefaultTitle;
            // The code is trimmed and upper-cased with invariant culture before matching, so "
            // sahp " and "Sahp" both match "SAHP".
            switch (deptCode.Trim().ToUpperInvariant())
            {
                // LSPD and MP are listed even though they return the same value as the default.
                // This keeps each known department's title explicit if DefaultTitle ever changes.
                case "LSPD": return "Officer";
                case "SAHP": return "Trooper";
                // Both sheriff-style codes map to the same title, "Deputy".
                case "LSSD": return "Deputy";
                case "BCSO": return "Deputy";
                case "FBI":  return "Agent";
                case "USMS": return "Marshal";
                case "MP":   return "Officer";
                default:     return DefaultTitle;
            }
        }

        /// <summary>
        /// Effective title for the current player. Honors the per-user
        /// OfficerTitleOverride first; otherwise derives from Department.
        /// </summary>
        public static string Effective()
        {
            // The snapshot may be null, and both the override check and the department lookup
            // below tolerate that case.
            var s = UserSettingsStore.Snapshot();
            // A non-blank override always wins and is returned trimmed but otherwise as typed. It
            // need not be one of the Suggestions or a title that FromDepartment can produce.
            if (s != null && !string.IsNullOrWhiteSpace(s.OfficerTitleOverride))
                return s.OfficerTitleOverride.Trim();
            // With no snapshot, a null department is passed on, which yields DefaultTitle.
            return FromDepartment(s == null ? null : s.Department);
        }

        /// <summary>
        /// Short form for tight chat-bubble headers — abbreviates the common
        /// agency-specific titles, falls back to the first 3 letters of any
        /// other title with a period ("Sergeant" → "Ser.").
        /// </summary>
        public static string Abbreviate(string title)
        {
            // A blank title abbreviates to "Ofc.", matching the short form of the default title.
            if (string.IsNullOrWhiteSpace(title)) return "Ofc.";
            var t = title.Trim();
            // Matching ignores case, but the fixed abbreviations are always returned in their own
            // casing rather than the input's.
            switch (t.ToLowerInvariant())
            {
                case "officer":  return "Ofc.";
                case "trooper":  return "Trp.";
                case "deputy":   return "Dep.";
                case "agent":    return "Agt.";
                case "marshal":  return "Mar.";
                // Constable and Ranger never come from FromDepartment. They are covered here
                // because the Suggestions picker offers them.
                case "constable":return "Cst.";
                case "ranger":   return "Rgr.";
            }
            // Fall through: take the first 3 chars and slap a period.
            var head = t.Length >= 3 ? t.Substring(0, 3) : t;
            // The first letter is upper-cased and the rest lower-cased, so "SERGEANT" becomes
            // "Ser." and "lt" becomes "Lt.". The trimmed title cannot be empty at this point, so
            // the length check is never false and head always has at least one character.
            if (head.Length > 0) head = char.ToUpperInvariant(head[0]) + head.Substring(1).ToLowerInvariant();
            return head + ".";
        }

        /// <summary>Short form derived from the effective title.</summary>
        public static string EffectiveAbbreviation()
        {
            // An override title that isn't in the fixed switch gets the three-letter fallback, so
            // "Detective" becomes "Det.".
            return Abbreviate(Effective());
        }

        /// <summary>
        /// Common titles offered as picker chips. Includes the live department
        /// titles plus a few agency-specific ones the user might roleplay.
        /// </summary>
        public static readonly string[] Suggestions = new[]
        {
            "Officer", "Trooper", "Deputy", "Agent", "Marshal", "Constable", "Ranger"
        };
    }
}
