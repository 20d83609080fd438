using System;
using Rage;
using Rage.Native;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Layer on LLM-provided behavioral hints (mood / demeanor) produced
    /// by the callout generator. Picks a lightweight GTA ambient scenario
    /// that matches the mood and runs it via TASK_START_SCENARIO_IN_PLACE.
    ///
    /// When the mood isn't recognised, a scenario is chosen from the
    /// template id instead. The assigner just seeds a base ambient
    /// behavior; <see cref="Release"/> clears it again.
    /// </summary>
    internal static class PedBehaviorAssigner
    {
        /// <summary>
        /// Null, despawned or already-invalid peds are ignored; an Exists() that throws is treated
        /// as gone.
        /// </summary>
        public static void Apply(Ped ped, PedSpec spec, ScenarioPlan plan)
        {
            if (ped == null) return;
            try { if (!ped.Exists()) return; } catch { return; }

            string scenario = Pick(spec, plan);
            // Pick always returns a scenario name today, so this guard only matters if Pick
            // changes.
            if (string.IsNullOrWhiteSpace(scenario)) return;

            try
            {
                // Signature: void TASK_START_SCENARIO_IN_PLACE(Ped, string scenarioName, int unk, bool playEnterAnim)
                // `playEnterAnim=true` gives a natural transition (pulling
                // out a phone, lighting a cigarette); some scenarios look
                // wrong without it.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(
                    ped,
                    scenario,
                    0,
                    true);
                // spec may be null; the null-conditional logs an empty mood rather than throwing.
                Log.Info(string.Format(
                    "PedBehaviorAssigner: handle=0x{0:X} scenario='{1}' (mood='{2}').",
                    ped.Handle.Value, scenario, spec?.mood));
            }
            catch (Exception ex)
            {
                Log.Warn("PedBehaviorAssigner: TASK_START_SCENARIO_IN_PLACE('" + scenario + "') threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Clears every task on the ped, not only the scenario started by Apply.
        /// </summary>
        public static void Release(Ped ped)
        {
            if (ped == null) return;
            try { if (!ped.Exists()) return; } catch { return; }
            try
            {
                ped.Tasks.Clear();
                Log.Info(string.Format(
                    "PedBehaviorAssigner: handle=0x{0:X} scenario released.",
                    ped.Handle.Value));
            }
            catch (Exception ex)
            {
                Log.Warn("PedBehaviorAssigner.Release threw — " + ex.Message);
            }
        }

        private static string Pick(PedSpec spec, ScenarioPlan plan)
        {
            // Lower-cased once so the ordinal substring checks below match any case.
            string mood = spec?.mood?.ToLowerInvariant() ?? "";

            // Most-specific mood tokens win over generic kind-ish matches.
            // Each token routes to a lightweight ambient scenario that
            // naturally communicates the state to nearby observers.
            if (Contains(mood, "drunk", "intoxicated")) return "WORLD_HUMAN_DRINKING";
            // Order matters because matching is by substring: a mood of "drunk and nervous" gets
            // the drinking scenario since that test runs first.
            if (Contains(mood, "smoking", "smoker"))    return "WORLD_HUMAN_SMOKING";
            // Substring match also catches words containing "high", such as "highly agitated",
            // which lands here before the agitated rule.
            if (Contains(mood, "high", "stoned"))       return "WORLD_HUMAN_SMOKING_POT";
            if (Contains(mood, "edgy", "nervous", "anxious", "impatient", "jumpy", "panicked"))
                return "WORLD_HUMAN_STAND_IMPATIENT";
            if (Contains(mood, "casing", "scoping", "watching", "loiter", "scope"))
                return "WORLD_HUMAN_HANG_OUT_STREET";
            if (Contains(mood, "phone", "calling", "texting"))
                return "WORLD_HUMAN_STAND_MOBILE";
            if (Contains(mood, "homeless", "tramp", "destitute"))
                return "WORLD_HUMAN_BUM_STANDING";
            if (Contains(mood, "tourist", "lost", "confused", "disoriented"))
                return "WORLD_HUMAN_TOURIST_MAP";
            if (Contains(mood, "leaning", "leans"))
                return "WORLD_HUMAN_LEANING";
            if (Contains(mood, "guard", "alert", "watchful"))
                return "WORLD_HUMAN_GUARD_STAND";
            if (Contains(mood, "distraught", "crying", "weeping", "upset"))
                return "WORLD_HUMAN_STAND_IMPATIENT";
            if (Contains(mood, "argumentative", "agitated", "yelling", "screaming"))
                return "WORLD_HUMAN_STAND_IMPATIENT";
            if (Contains(mood, "calm", "cooperative", "relaxed", "casual"))
                return "WORLD_HUMAN_HANG_OUT_STREET";

            // Template fallback: if the LLM didn't supply a recognised
            // mood, tailor to the template. Theft and domestic templates
            // get an impatient stance; everything else gets a neutral
            // hang-out pose.
            string tid = plan?.template_id ?? "";
            switch (tid)
            {
                case "suspicious_persons":   return "WORLD_HUMAN_HANG_OUT_STREET";
                case "theft_in_progress":    return "WORLD_HUMAN_STAND_IMPATIENT";
                case "domestic_disturbance": return "WORLD_HUMAN_STAND_IMPATIENT";
                default:                     return "WORLD_HUMAN_HANG_OUT_STREET";
            }
        }

        /// <summary>
        /// Plain ordinal substring test, not whole-word; a null or empty haystack never matches and
        /// null needles are skipped.
        /// </summary>
        private static bool Contains(string s, params string[] needles)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var n in needles)
            {
                if (n != null && s.IndexOf(n, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
