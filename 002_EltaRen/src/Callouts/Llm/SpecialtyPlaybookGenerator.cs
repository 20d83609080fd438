/*
 * Builds an agency's specialty playbook by sending its code, display name and description to a
 * chat model under a JSON schema, then turning the reply into a SpecialtyPlaybook of shell
 * records. Generate does the blocking work: it reads the key and model from Core.Secrets, builds
 * one system and one user message, calls OpenAiClient.SendChatWithJsonSchema and hands the content
 * to Parse. GenerateInBackground runs Generate on a thread-pool task and passes the result, which
 * may be null, to a callback. Each failure path in Generate and Parse logs and returns null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Asks the LLM to design a 50-shell playbook for an agency based on its
    /// Name + Code + free-form description.
    /// The result is stored on CustomDepartment.SpecialtyPlaybook and read
    /// at every callout spawn.
    ///
    /// If the API key isn't configured (or the call fails) we fall back to
    /// the dept's hard-coded curated playbook OR a small generic default —
    /// the dept still spawns callouts, they're just less bespoke.
    /// </summary>
    internal static class SpecialtyPlaybookGenerator
    {
        /// <summary>
        /// The schema marks every property as required, forbids extra ones and limits
        /// location_hint, time_hint and priority_code to enums. The count of 50 appears only in
        /// description text, so Parse keeps however many shells arrive.
        /// </summary>
        private const string SchemaJson = @"
{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""required"": [""mission_statement"", ""shells""],
  ""properties"": {
    ""mission_statement"": {
      ""type"": ""string"",
      ""description"": ""One-line mission statement describing what this agency does.""
    },
    ""shells"": {
      ""type"": ""array"",
      ""description"": ""Exactly 50 scenario shells.  Each is a 1-2 sentence creative seed describing the SHAPE of a callout, not the outcome."",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""required"": [""id"", ""title"", ""synopsis"", ""location_hint"", ""time_hint"", ""priority_code""],
        ""properties"": {
          ""id"":             { ""type"": ""string"", ""description"": ""snake_case id, unique within the playbook."" },
          ""title"":          { ""type"": ""string"" },
          ""synopsis"":       { ""type"": ""string"" },
          ""location_hint"":  { ""type"": ""string"", ""enum"": [""any"", ""city"", ""rural"", ""highway"", ""beach"", ""park"", ""industrial"", ""interior""] },
          ""time_hint"":      { ""type"": ""string"", ""enum"": [""any"", ""day"", ""night""] },
          ""priority_code"":  { ""type"": ""integer"", ""enum"": [1, 2, 3] }
        }
      }
    }
  }
}";

        /// <summary>
        /// Synchronous wrapper around the LLM call.  Caller is responsible
        /// for running this off the main thread — this blocks until either
        /// success, failure, or timeout.  Returns null on any failure.
        /// </summary>
        public static SpecialtyPlaybook Generate(string deptCode, string displayName, string llmContext)
        {
            // A blank code returns null before any secret is read or any request is sent.
            if (string.IsNullOrWhiteSpace(deptCode)) return null;
            string apiKey = null;
            // An exception while reading the secret is handled exactly like an unset key.
            try { apiKey = Core.Secrets.OpenAiKey; } catch { /* ignore */ }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Log.Info("SpecialtyPlaybookGenerator: no OpenAI key configured — '" + deptCode + "' will use universal-pool fallback for callouts. (Add a key + edit the dept to regenerate.)");
                return null;
            }

            string model = null;
            try { model = Core.Secrets.OpenAiModel; } catch { /* ignore */ }
            // This model name is used when the configured one is null, empty or whitespace.
            if (string.IsNullOrWhiteSpace(model)) model = "gpt-4o-mini";

            // The system prompt fixes the framing and asks for a mix of priorities, locations and
            // times. The user message below carries the agency-specific data.
            const string sys =
                "You are designing a library of police-callout scenario shells for an LSPDFR-style mod. " +
                "Each shell is a 1-2 sentence creative seed describing the SHAPE of a callout — what the responding officer " +
                "would encounter — without dictating the exact outcome. The LLM generator that consumes these shells will roll " +
                "hidden truths, ped moods, and resolutions from its own variation. Aim for VARIETY: cover the agency's full call diet, mix priorities " +
                "(some Code 1, mostly Code 2, some Code 3), mix locations and times of day. Avoid duplicate shapes.";

            // A blank llmContext is replaced by a note telling the model to infer the mission from
            // the name and code.
            string user =
                "Department code: " + deptCode + "\n" +
                "Display name: " + displayName + "\n" +
                "Description: " + (string.IsNullOrWhiteSpace(llmContext)
                    ? "(no extra context — infer from the name + code)"
                    : llmContext) + "\n\n" +
                "Produce exactly 50 scenario shells appropriate to this agency's mission. Each shell's `synopsis` is 1-2 sentences. " +
                "Make ids snake_case and unique. Vary location_hint and time_hint to give the runtime filter useful coverage. " +
                "Also return a one-line mission_statement that captures what this department does.";

            var messages = new List<OpenAiClient.Message>
            {
                new OpenAiClient.Message { role = "system", content = sys },
                new OpenAiClient.Message { role = "user",   content = user }
            };

            try
            {
                // The schema name and SchemaJson constrain the reply's shape. An exception thrown
                // by this call is caught below and turned into a null result.
                var res = OpenAiClient.SendChatWithJsonSchema(model, apiKey, messages, "specialty_playbook", SchemaJson, 0.95);
                // A null response and blank content are both treated as empty.
                if (string.IsNullOrWhiteSpace(res?.Content))
                {
                    Log.Warn("SpecialtyPlaybookGenerator: '" + deptCode + "' got empty LLM content.");
                    return null;
                }

                // Parse catches its own errors, so a malformed reply yields null here rather than
                // reaching the catch below.
                return Parse(res.Content, deptCode);
            }
            catch (Exception ex)
            {
                Log.Warn("SpecialtyPlaybookGenerator: '" + deptCode + "' LLM call failed — " + ex.Message + ". Dept falls back to universal pool.");
                return null;
            }
        }

        /// <summary>
        /// Run Generate() on a thread pool worker, invoke the callback on
        /// the thread pool when done (caller marshals to the main thread
        /// themselves if needed).  Never blocks the caller.
        /// </summary>
        public static void GenerateInBackground(string deptCode, string displayName, string llmContext, Action<SpecialtyPlaybook> onComplete)
        {
            // Task.Run returns at once and the task is never awaited, so the result reaches the
            // caller only through onComplete.
            Task.Run(() =>
            {
                try
                {
                    var pb = Generate(deptCode, displayName, llmContext);
                    // The inner try keeps a throwing callback from being logged as a generation
                    // failure. The callback runs on the pool thread and receives null whenever
                    // Generate failed.
                    try { onComplete?.Invoke(pb); } catch (Exception cbEx) { Log.Warn("SpecialtyPlaybookGenerator: onComplete callback threw — " + cbEx.Message); }
                }
                catch (Exception ex)
                {
                    Log.Warn("SpecialtyPlaybookGenerator background task threw — " + ex.Message);
                }
            });
        }

        // ---------- Internals ----------

        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        /// <summary>
        /// Walks the deserialized dictionary by hand and fills defaults, so a partly wrong reply
        /// still yields shells. Only a malformed top level or a missing shells list makes it return
        /// null.
        /// </summary>
        private static SpecialtyPlaybook Parse(string json, string deptCode)
        {
            try
            {
                // Deserialize into a generic dictionary first — we don't
                // need full type discovery here, just the structured array
                // of shell records.
                var dict = _json.Deserialize<Dictionary<string, object>>(json);
                if (dict == null) return null;

                // A missing or non-string mission_statement ends up as an empty string through the
                // ?? below.
                string mission = dict.TryGetValue("mission_statement", out var mObj) ? mObj as string : "";
                // Casting to IList accepts whichever list type the serializer produces for a JSON
                // array. A missing or non-array value sets this to null.
                var shellsObj = dict.TryGetValue("shells", out var sObj) ? sObj as System.Collections.IList : null;
                if (shellsObj == null) return null;

                var pb = new SpecialtyPlaybook
                {
                    DepartmentCode = deptCode,
                    MissionStatement = mission ?? "",
                    Shells = new List<SpecialtyShell>()
                };

                foreach (var entry in shellsObj)
                {
                    // Entries that are not JSON objects are skipped silently, so the shell count
                    // can be lower than the array length.
                    if (!(entry is Dictionary<string, object> rec)) continue;
                    int pri = 2;
                    try
                    {
                        // Convert.ToInt32 also accepts numeric strings, so "3" becomes 3. A
                        // non-numeric string throws, and the value stays at 2.
                        if (rec.TryGetValue("priority_code", out var pObj) && pObj != null)
                            pri = Convert.ToInt32(pObj);
                    } catch { /* keep default 2 */ }
                    // Out-of-range values are reset to 2 rather than clamped, so 0 becomes 2 and 5
                    // becomes 2.
                    if (pri < 1 || pri > 3) pri = 2;

                    // A missing id becomes a 32-character hex GUID. Duplicate ids from the model
                    // are kept as they are. Missing hints default to "any", which the registry's
                    // Roll treats as matching every location or time. Roll also gives weight 3 to
                    // any id not starting with "uni_", so GUID ids count as agency-specific
                    // shells.
                    pb.Shells.Add(new SpecialtyShell
                    {
                        Id           = (rec.TryGetValue("id",           out var idObj)   ? idObj   as string : null) ?? Guid.NewGuid().ToString("N"),
                        Title        = (rec.TryGetValue("title",        out var tObj)    ? tObj    as string : "") ?? "",
                        Synopsis     = (rec.TryGetValue("synopsis",     out var synObj)  ? synObj  as string : "") ?? "",
                        LocationHint = (rec.TryGetValue("location_hint",out var locObj) ? locObj as string : "any") ?? "any",
                        TimeHint     = (rec.TryGetValue("time_hint",    out var timObj)  ? timObj  as string : "any") ?? "any",
                        PriorityCode = pri,
                        Tags         = new List<string>()
                    });
                }

                // The logged count covers only the records that were actually kept.
                Log.Info(string.Format("SpecialtyPlaybookGenerator: '{0}' produced {1} shells.", deptCode, pb.Shells.Count));
                return pb;
            }
            catch (Exception ex)
            {
                // Deserialization errors from malformed JSON, such as truncated output, end up
                // here.
                Log.Warn("SpecialtyPlaybookGenerator: '" + deptCode + "' parse failed — " + ex.Message + ".");
                return null;
            }
        }
    }
}
