/*
 * Builds a text block for the AI prompt that lists every enabled charge and citation from the two
 * settings stores. Entries are sorted by group, then by name, ignoring case, with a header line
 * per group. Each store is read inside its own try, so if one throws the other list still appears.
 * An outer catch turns any later failure into an empty string. When nothing is enabled the result
 * is also empty, so the prompt gets no catalog header at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Composes a prompt block that teaches the AI which charges and
    /// citations this department uses. Pulled at prompt-build time so the
    /// AI can answer "what's the fine for X?" or recommend specific
    /// charges by name.
    /// </summary>
    internal static class ChargeCatalogContext
    {
        /// <summary>
        /// Applied to each list separately, so up to 500 item lines can appear, each list ending
        /// with its own "+N more" note when cut.
        /// </summary>
        private const int MaxLines = 250; // safety cap

        /// <summary>Build the catalog block. Returns "" if EffectiveSettings
        /// throws or yields nothing — never breaks the prompt build.</summary>
        public static string BuildPromptBlock()
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                List<EffectiveCharge> charges = null;
                List<EffectiveCitation> cits = null;
                try { charges = ChargeSettingsStore.EffectiveSettings(); } catch (Exception ex) { Log.Warn("ChargeCatalogContext: charge lookup threw — " + ex.Message); }
                try { cits    = CitationSettingsStore.EffectiveSettings(); } catch (Exception ex) { Log.Warn("ChargeCatalogContext: citation lookup threw — " + ex.Message); }

                // Null entries and disabled ones are dropped before sorting; a null group or name
                // sorts as empty, ahead of every named group.
                var enabledCharges = (charges ?? new List<EffectiveCharge>())
                    .Where(c => c != null && c.Enabled)
                    .OrderBy(c => c.Group ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var enabledCits = (cits ?? new List<EffectiveCitation>())
                    .Where(c => c != null && c.Enabled)
                    .OrderBy(c => c.Group ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (enabledCharges.Count == 0 && enabledCits.Count == 0)
                    return "";

                sb.AppendLine("=== DEPARTMENT CHARGE + CITATION CATALOG ===");
                sb.AppendLine("This officer's department has the following charges and citations configured (built-in + user customs). When the officer asks about a specific charge — \"what's the fine for X?\", \"is X a felony or misdemeanor?\", \"what charge fits this fact pattern?\" — pull from THIS list. Don't invent statutes that aren't here, and DO recommend specific charges by name when the conversation calls for it.");
                sb.AppendLine();

                if (enabledCharges.Count > 0)
                {
                    sb.AppendLine("ARREST / BOOKING CHARGES (charges.xml):");
                    int emitted = 0;
                    string lastGroup = null;
                    foreach (var c in enabledCharges)
                    {
                        // Checked before writing, so exactly MaxLines items print; with 260
                        // enabled charges the note reads "+10 more".
                        if (emitted >= MaxLines) { sb.AppendLine($"  … +{enabledCharges.Count - emitted} more not shown (catalog truncated)"); break; }
                        // A header is written whenever the group differs from the previous item's,
                        // ignoring case; null groups print under "Misc".
                        var grp = c.Group ?? "Misc";
                        if (!string.Equals(grp, lastGroup, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine("  [" + grp + "]");
                            lastGroup = grp;
                        }
                        // A missing severity is shown as misdemeanor, and only citable charges
                        // carry the cite-and-release fine tag.
                        var sev = (c.Severity ?? "misdemeanor").ToLowerInvariant();
                        var citeTag = c.Citable ? $" · cite-and-release ${c.CitationFine}" : "";
                        sb.AppendLine($"    - {c.Name} ({sev}){citeTag}");
                        emitted++;
                    }
                    sb.AppendLine();
                }

                if (enabledCits.Count > 0)
                {
                    sb.AppendLine("TRAFFIC + INFRACTION CITATIONS (citations.xml):");
                    int emitted = 0;
                    string lastGroup = null;
                    foreach (var c in enabledCits)
                    {
                        if (emitted >= MaxLines) { sb.AppendLine($"  … +{enabledCits.Count - emitted} more not shown (catalog truncated)"); break; }
                        var grp = c.Group ?? "Misc";
                        if (!string.Equals(grp, lastGroup, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine("  [" + grp + "]");
                            lastGroup = grp;
                        }
                        sb.AppendLine($"    - {c.Name} · ${c.Fine}");
                        emitted++;
                    }
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ChargeCatalogContext.BuildPromptBlock threw — " + ex.Message);
                return "";
            }
            return sb.ToString();
        }
    }
}
