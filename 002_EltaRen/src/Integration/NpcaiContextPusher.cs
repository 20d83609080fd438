using System;
using System.Linq;
using System.Text;
using EltaRen.Data;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Turns a ped's record into a short dossier and keeps the latest one as the current
    /// engagement, which <see cref="NpciHarmonyPatch"/> splices into an AI conversation's setup —
    /// so it works whichever conversation plug-in is talking. A push of the same ped with an
    /// unchanged dossier is skipped unless forced.
    /// </summary>
    internal static class NpcaiContextPusher
    {
        /// <summary>How long a pushed dossier stays the current engagement.</summary>
        private static readonly TimeSpan EngagementTtl = TimeSpan.FromMinutes(10);
        private static readonly object _lock = new object();
        private static uint _handle;
        private static string _dossier;
        private static DateTime _pushedAt;

        public static void PushPedRecord(Ped ped, PedRecord rec, string reason, bool force = false)
        {
            if (ped == null || rec == null) return;
            uint handle = ped.Handle.Value;
            string dossier = BuildDossier(rec, reason);
            lock (_lock)
            {
                if (!force && handle == _handle && dossier == _dossier && DateTime.Now - _pushedAt < EngagementTtl) return;
                _handle = handle;
                _dossier = dossier;
                _pushedAt = DateTime.Now;
            }
            NpcaiPushLog.Write(rec.FullName, reason, force, dossier);
        }

        /// <summary>The current engagement's dossier, or null when none was pushed lately.</summary>
        public static string CurrentDossier()
        {
            lock (_lock) return _dossier != null && DateTime.Now - _pushedAt < EngagementTtl ? _dossier : null;
        }

        private static string BuildDossier(PedRecord r, string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("POLICE RECORD of the person you are playing (" + reason + ") — stay consistent with it:");
            sb.AppendLine("Name: " + r.FullName + "; born " + r.Birthday.ToString("yyyy-MM-dd") + " (age " + r.Age + "); " + r.Gender + ".");
            if (!string.IsNullOrEmpty(r.FullAddressLine)) sb.AppendLine("Address: " + r.FullAddressLine + ".");
            sb.AppendLine("Driver licence: " + r.LicenseState + ".");
            if (r.Wanted) sb.AppendLine("WANTED: " + (r.Warrant != null ? r.Warrant.Charge + " warrant (" + r.Warrant.Awareness + " about it)" : "outstanding warrant") + ".");
            if (r.OnParole) sb.AppendLine("On parole.");
            if (r.OnProbation) sb.AppendLine("On probation.");
            if (r.ArrestHistory?.Count > 0) sb.AppendLine("Prior arrests: " + string.Join("; ", r.ArrestHistory.OrderByDescending(a => a.ArrestedAt).Take(3).Select(a => a.ArrestedAt.ToString("yyyy") + " " + a.PrimaryCharge)) + ".");
            if (r.CitationHistory?.Count > 0) sb.AppendLine("Citations on file: " + r.CitationHistory.Count + ".");
            if (r.PersonalityFlags?.Count > 0) sb.AppendLine("Flags: " + string.Join(", ", r.PersonalityFlags) + ".");
            if (r.InteractionNotes?.Count > 0) sb.AppendLine("This encounter so far: " + string.Join("; ", r.InteractionNotes.Skip(Math.Max(0, r.InteractionNotes.Count - 4))) + ".");
            return sb.ToString().TrimEnd();
        }
    }
}
