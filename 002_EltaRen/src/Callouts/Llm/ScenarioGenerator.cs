/*
 * Produces one LLM-generated ScenarioPlan per call. TryGenerate guards on a null context and an
 * unconfigured key, then runs TryOnce at most twice. Each TryOnce builds the prompt, sends a
 * structured-output chat request using ScenarioJsonSchema, deserializes the reply and runs
 * SanityCheck. Its finally block writes exactly one ScenarioCostLog row per attempt, whether the
 * attempt succeeded, was rejected or threw. The shared serializer is the only static state.
 */
using System;
using System.Diagnostics;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Top-level entry point — calls the LLM, parses its output, runs
    /// sanity checks, returns a fresh ScenarioPlan or null on total failure.
    /// </summary>
    internal static class ScenarioGenerator
    {
        /// <summary>
        /// The 16 MiB limit (16,777,216 characters) is far above the serializer's default cap.
        /// Replies longer than the limit make Deserialize throw, and TryOnce's catch turns that
        /// into a failed attempt.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 16 };

        /// <summary>
        /// OpenAI sampling temperature for scenario generation.
        /// </summary>
        private const double GenerationTemperature = 0.85;

        /// <summary>
        /// Generate a scenario plan from a template + context. Returns null
        /// if the context is missing, the key isn't configured, the response
        /// can't be parsed, or the sanity checks reject it.
        /// </summary>
        public static ScenarioPlan TryGenerate(CalloutTemplate template, ScenarioContext context)
        {
            // Returns before any attempt, so no cost row and no log line are written. A null
            // template is not checked here; it goes on to ScenarioPromptBuilder.
            if (context == null)
                return null;

            // Skip if OpenAI key isn't configured — the generator is useless
            // without it and we shouldn't fire a doomed request.
            if (!Secrets.IsConfigured)
            {
                Log.Info("ScenarioGenerator: OpenAI key not configured — generator returning null.");
                return null;
            }

            // Two attempts total: first try, then one retry on any failure.
            ScenarioPlan plan = TryOnce(template, context, attemptNumber: 1);
            // When the first attempt fails, a second cost row is written. Whatever the retry
            // returns, including null, is passed straight back.
            if (plan != null)
                return plan;

            Log.Info("ScenarioGenerator: first attempt failed, retrying once.");
            return TryOnce(template, context, attemptNumber: 2);
        }

        private static ScenarioPlan TryOnce(CalloutTemplate template, ScenarioContext context, int attemptNumber)
        {
            // Timing starts before prompt building and stops in finally. The logged latency
            // therefore covers the request, deserialization and the sanity check.
            var sw = Stopwatch.StartNew();
            var model = Secrets.OpenAiModel;
            string error = null;
            ScenarioPlan plan = null;
            // The counters stay 0 if the request throws before returning, so that attempt is
            // logged with zero tokens.
            int pt = 0, ct = 0, tt = 0;

            try
            {
                // The prompt builder is called with the caller's template.
                var messages = ScenarioPromptBuilder.Build(template, context);

                // Route through the structured-output schema so the shape
                // of the response follows ScenarioJsonSchema.
                var res = OpenAiClient.SendChatWithJsonSchema(
                    model,
                    Secrets.OpenAiKey,
                    messages,
                    ScenarioJsonSchema.Name,
                    ScenarioJsonSchema.Json,
                    GenerationTemperature);

                // Token counts are copied before parsing. A reply that later fails deserialization
                // or the sanity check still records the tokens it used.
                pt = res.PromptTokens;
                ct = res.CompletionTokens;
                tt = res.TotalTokens;

                // Malformed JSON throws here and is caught below.
                plan = _json.Deserialize<ScenarioPlan>(res.Content);

                if (plan == null)
                {
                    error = "Deserialized to null.";
                }
                else
                {
                    var sanity = SanityCheck(plan);
                    if (sanity != null)
                    {
                        // Clearing plan makes the finally block log FAIL, and the caller sees null
                        // for this attempt.
                        error = "Sanity check: " + sanity;
                        plan = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // For example: "ArgumentException: Invalid JSON primitive".
                error = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                sw.Stop();
                // templateId comes from the plan's scenario_type, not from the template argument.
                // Every failed attempt is logged as "(failed)".
                ScenarioCostLog.Record(
                    templateId:        plan?.scenario_type ?? "(failed)",
                    model:             model,
                    promptTokens:      pt,
                    completionTokens:  ct,
                    totalTokens:       tt,
                    latencyMs:         sw.ElapsedMilliseconds,
                    success:           plan != null,
                    error:             error);
            }

            if (plan == null)
            {
                Log.Warn($"ScenarioGenerator attempt #{attemptNumber} failed: {error}");
            }
            else
            {
                Log.Info($"ScenarioGenerator attempt #{attemptNumber} OK — scenario_type='{plan.scenario_type}', scene_shape='{plan.scene_shape}', peds={plan.peds?.Count ?? 0}, tokens={tt}, latency={sw.ElapsedMilliseconds}ms.");
            }

            return plan;
        }

        /// <summary>
        /// Reasonableness check on the LLM's plan. Returns a reason string
        /// when the plan is rejected, null when it's acceptable.
        /// </summary>
        private static string SanityCheck(ScenarioPlan plan)
        {
            if (string.IsNullOrWhiteSpace(plan.scenario_type))
                return "scenario_type empty";
            if (string.IsNullOrWhiteSpace(plan.scenario_display_name))
                return "scenario_display_name empty";
            if (string.IsNullOrWhiteSpace(plan.scene_shape))
                return "scene_shape empty";
            if (string.IsNullOrWhiteSpace(plan.dispatch_text))
                return "dispatch_text empty";

            // Null lists count as zero, so shapes that need peds reject them before the loop reads
            // plan.peds.
            int pedCount = plan.peds?.Count ?? 0;
            int vehCount = plan.vehicles?.Count ?? 0;

            // The match is exact and case-sensitive. Only these four shapes pass; every other
            // value in the schema's enum reaches the default case.
            switch (plan.scene_shape)
            {
                case "pedestrian_only":
                    // Example: pedestrian_only with 4 peds returns "pedestrian_only requires 1-3
                    // peds, got 4".
                    if (pedCount < 1 || pedCount > 3)
                        return $"pedestrian_only requires 1-3 peds, got {pedCount}";
                    if (vehCount > 0)
                        return $"pedestrian_only requires 0 vehicles, got {vehCount}";
                    break;

                case "vehicle_with_driver":
                    if (pedCount != 1) return $"vehicle_with_driver requires exactly 1 ped, got {pedCount}";
                    if (vehCount != 1) return $"vehicle_with_driver requires exactly 1 vehicle, got {vehCount}";
                    break;
                case "pedestrian_and_parked_vehicle":
                    if (pedCount < 1 || pedCount > 2) return $"pedestrian_and_parked_vehicle requires 1-2 peds, got {pedCount}";
                    if (vehCount != 1) return $"pedestrian_and_parked_vehicle requires exactly 1 vehicle, got {vehCount}";
                    break;
                case "multi_party_no_vehicle":
                    if (pedCount < 2 || pedCount > 4) return $"multi_party_no_vehicle requires 2-4 peds, got {pedCount}";
                    if (vehCount > 0) return $"multi_party_no_vehicle requires 0 vehicles, got {vehCount}";
                    break;

                // Any value outside the four cases, such as street_fight, rejects the plan and
                // counts as a failed attempt.
                default:
                    return $"unknown scene_shape '{plan.scene_shape}'";
            }

            // Per-ped required fields.
            for (int i = 0; i < pedCount; i++)
            {
                // A null element makes the next line throw. That exception escapes to TryOnce's
                // catch and fails the attempt.
                var p = plan.peds[i];
                if (string.IsNullOrWhiteSpace(p.role))                 return $"peds[{i}].role empty";
                if (string.IsNullOrWhiteSpace(p.first_name))           return $"peds[{i}].first_name empty";
                if (string.IsNullOrWhiteSpace(p.last_name))            return $"peds[{i}].last_name empty";
                if (string.IsNullOrWhiteSpace(p.model_category))       return $"peds[{i}].model_category empty";
                if (string.IsNullOrWhiteSpace(p.hidden_truth))         return $"peds[{i}].hidden_truth empty";
                if (string.IsNullOrWhiteSpace(p.behavior_hint))        return $"peds[{i}].behavior_hint empty";
                // The 16–90 range mirrors the schema's minimum and maximum. gender, mood and the
                // tier fields are not checked here.
                if (p.age < 16 || p.age > 90)                          return $"peds[{i}].age {p.age} out of range";
            }

            // Returning null means the plan is accepted; any non-null string is the rejection
            // reason.
            return null;
        }
    }
}
