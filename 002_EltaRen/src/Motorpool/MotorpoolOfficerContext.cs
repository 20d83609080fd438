/*
 * Builds a prompt text block telling an AI-driven officer which motorpool vehicle it holds in the
 * current rotation bucket and which ones it held in up to four earlier buckets. One fleet snapshot
 * is taken and reused for every bucket. For each bucket the assignment map is rebuilt with the
 * roster key, and the vehicle mapped to the operator label is described by DescribeVehicle. Any
 * failure, or finding no vehicle at all, yields an empty string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EltaRen.Core;

namespace EltaRen.Motorpool
{
    internal static class MotorpoolOfficerContext
    {
        /// <summary>
        /// Number of buckets looked at before the current one, so the loop covers five buckets;
        /// from bucket 10 it checks 10 down to 6.
        /// </summary>
        private const int RecentLookbackBuckets = 4;

        public static string BuildPromptBlock(string playerOfficerRosterKey, string aiOperatorLabel)
        {
            if (string.IsNullOrWhiteSpace(aiOperatorLabel)) return "";
            try
            {
                var snapshot = MotorpoolFleetStore.Snapshot();
                if (snapshot == null || snapshot.Count == 0) return "";

                int currentBucket = MotorpoolAiAssignments.CurrentRotationBucket();
                string current = null;
                var past = new List<string>();

                for (int back = 0; back <= RecentLookbackBuckets; back++)
                {
                    int b = currentBucket - back;
                    // Bucket numbers below zero are never built, so at bucket 2 only buckets 2, 1
                    // and 0 are checked.
                    if (b < 0) break;
                    Dictionary<string, string> map;
                    // A bucket whose map fails to build is skipped, so one bad rotation doesn't
                    // cost the others.
                    try { map = MotorpoolAiAssignments.Build(snapshot, playerOfficerRosterKey, b); }
                    catch { continue; }
                    if (map == null || map.Count == 0) continue;

                    // If several vehicles carry the same label, the first entry in the
                    // dictionary's enumeration order wins.
                    var vehicleId = map.Where(kv => string.Equals(kv.Value, aiOperatorLabel, StringComparison.OrdinalIgnoreCase))
                                       .Select(kv => kv.Key)
                                       .FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(vehicleId)) continue;

                    var rec = snapshot.FirstOrDefault(r => r?.Config != null
                        && string.Equals(r.Config.Id, vehicleId, StringComparison.OrdinalIgnoreCase));
                    if (rec?.Config == null) continue;

                    var desc = DescribeVehicle(rec);
                    if (string.IsNullOrWhiteSpace(desc)) continue;

                    // Only bucket zero counts as current; earlier buckets fill past, newest first.
                    if (back == 0 && current == null) current = desc;
                    else past.Add(desc);
                }

                if (current == null && past.Count == 0) return "";

                var sb = new StringBuilder();
                sb.AppendLine("YOUR ASSIGNED VEHICLE (motorpool rotation):");
                if (current != null)
                    sb.AppendLine("- Right now you have " + current + " signed out for this shift.");
                else
                    sb.AppendLine("- You don't have a unit signed out this shift (between rotations / off-duty).");

                if (past.Count > 0)
                {
                    // A vehicle held in several past buckets is listed once, and at most three of
                    // the most recent distinct entries are kept.
                    var unique = past.Where(s => !string.IsNullOrWhiteSpace(s))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .Take(3)
                                     .ToList();
                    if (unique.Count > 0)
                        sb.AppendLine("- Earlier shifts today/yesterday you had: " + string.Join("; ", unique) + ".");
                }

                sb.AppendLine("Reference these naturally when relevant — the car you're in, complaints about it, swapping units, etc. Don't dump the whole list unprompted; only mention them when the conversation calls for it.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers see the same empty string as when
                // there is nothing to say.
                Log.Warn("MotorpoolOfficerContext.BuildPromptBlock threw: " + ex.Message);
                return "";
            }
        }

        private static string DescribeVehicle(MotorpoolVehicleRecord r)
        {
            if (r?.Config == null) return null;
            var name = r.Config.DisplayName;
            var plate = r.Config.PlateText;
            // The name falls back from display name to model name to "the unit", and a plate is
            // appended when present, e.g. "Cruiser (ABC123)".
            if (string.IsNullOrWhiteSpace(name)) name = r.Config.ModelName;
            if (string.IsNullOrWhiteSpace(name)) name = "the unit";
            if (!string.IsNullOrWhiteSpace(plate)) return name + " (" + plate + ")";
            return name;
        }
    }
}
