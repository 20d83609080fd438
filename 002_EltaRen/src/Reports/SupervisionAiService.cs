/*
 * Turns a ped on parole or probation into a model-written SupervisionDetails. Generate checks
 * configuration and input, then builds two chat messages: a fixed system prompt that sets the JSON
 * shape and constraints, and a user prompt listing the ped's identity, supervision type, arrests
 * and citations. It sends both through OpenAiClient.SendChat and passes the reply to
 * ParseModelOutput, which removes code fences, deserializes into ModelOutput and cleans the
 * conditions. Each failure (no configuration, null ped, no supervision, empty or malformed reply)
 * ends in an exception, so no partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Reports
{
    /// <summary>
    /// Calls OpenAI to generate offense + reason + a 4–7 element conditions
    /// list for a ped who is on parole or probation, via
    /// <c>OpenAiClient.SendChat</c>.
    /// </summary>
    internal static class SupervisionAiService
    {
        /// <summary>
        /// Shared serializer that only ParseModelOutput reads; the 16 * 1024 * 1024 cap allows
        /// replies of up to 16,777,216 characters.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 16 * 1024 * 1024
            };

        /// <summary>
        /// Synchronously call OpenAI and return a fully-populated
        /// <see cref="SupervisionDetails"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// OpenAI not configured, ped is not on supervision, the model
        /// returned malformed JSON, or content was empty.
        /// </exception>
        public static SupervisionDetails Generate(PedRecord ped)
        {
            // The configuration check runs before the null check, so when nothing is configured a
            // null ped still raises InvalidOperationException rather than ArgumentNullException.
            if (!Secrets.IsConfigured)
                throw new InvalidOperationException("OpenAI is not configured — set ApiKey in secrets.ini.");
            if (ped == null) throw new ArgumentNullException(nameof(ped));
            if (!ped.OnParole && !ped.OnProbation)
                throw new InvalidOperationException("Ped is not on supervision.");

            // Parole takes precedence: a ped with both OnParole and OnProbation set is labelled
            // "Parole".
            string type = ped.OnParole ? "Parole" : "Probation";

            string systemPrompt = BuildSystemPrompt();
            string userPrompt = BuildUserPrompt(ped, type);

            var messages = new List<OpenAiClient.Message>
            {
                new OpenAiClient.Message { role = "system", content = systemPrompt },
                new OpenAiClient.Message { role = "user",   content = userPrompt }
            };

            // A blocking call, so the caller waits for the model's reply; the true flag and 0.6
            // are passed through unchanged, and ParseModelOutput still accepts a fenced reply.
            string raw = OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, messages,
                                               true, 0.6);

            var parsed = ParseModelOutput(raw);

            // Offense falls back from the model's trimmed value to the ped's existing
            // Supervision.Offense, then to "Unspecified felony"; a null Reason becomes "" and null
            // Conditions an empty list. The 4-to-7 count the prompt asks for is not checked, so
            // any number of cleaned conditions, including none, is kept.
            var sup = new SupervisionDetails
            {
                Type        = type,
                Offense     = !string.IsNullOrWhiteSpace(parsed.Offense)
                                ? parsed.Offense.Trim()
                                : (ped.Supervision?.Offense ?? "Unspecified felony"),
                Reason      = (parsed.Reason ?? "").Trim(),
                Conditions  = parsed.Conditions ?? new List<string>(),
                AiGenerated = true
            };
            return sup;
        }

        // ----- prompts -----

        private static string BuildSystemPrompt()
        {
            return
@"You write realistic, county-level parole/probation supervision orders for a fictional GTA V RP setting modeled on California penal code conventions.

Tone: professional, dry, court-document-style. No first person. No hedging. Each condition is one imperative sentence ending without a period.

Structure: return ONE JSON object with three string fields:

{
  ""offense"":    ""<exact charge name that triggered supervision; one short line>"",
  ""reason"":     ""<one sentence narrative: how/where the conviction came down (court, plea posture, term length)>"",
  ""conditions"": [
    ""<condition 1>"",
    ""<condition 2>"",
    ...
  ]
}

Constraints:
- 4 to 7 conditions
- The first two conditions MUST be universal supervision basics (reporting, residence, employment, search-clause)
- Remaining conditions MUST reflect the offense (drug testing for narcotics, no-contact for violent, restitution for property, etc.)
- Conditions are written ONCE per supervision order — do not duplicate
- Do NOT include free-form prose outside the JSON
- Do NOT invent victim names; use ""the victim"" or ""named victim"" when relevant
- Do NOT escalate beyond what the offense actually justifies";
        }

        private static string BuildUserPrompt(PedRecord ped, string type)
        {
            var sb = new StringBuilder(2048);
            // A null FullName prints as "Unknown"; the birthday is rendered as yyyy-MM-dd.
            sb.AppendLine($"SUBJECT: {ped.FullName ?? "Unknown"}, DOB {ped.Birthday:yyyy-MM-dd} (age {ped.Age}).");
            sb.AppendLine($"SUPERVISION TYPE: {type}.");

            if (ped.ArrestHistory != null && ped.ArrestHistory.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ARREST HISTORY (oldest first):");
                // n advances only when a line is written, so null entries leave no gap: entries
                // [a, null, b] print as 1. and 2.
                int n = 1;
                foreach (var a in ped.ArrestHistory)
                {
                    if (a == null) continue;
                    // A null Outcome prints as "Unknown"; charge and severity are printed as
                    // stored.
                    sb.AppendLine($"  {n++}. {a.ArrestedAt:yyyy-MM-dd} — {a.PrimaryCharge} ({a.Severity}) — outcome: {a.Outcome ?? "Unknown"}");
                }
            }
            else
            {
                sb.AppendLine();
                // With no arrests the model is told to invent a felony, so the user prompt always
                // gives it something to base the order on.
                sb.AppendLine("ARREST HISTORY: none on file. Invent a plausible felony consistent with someone on this supervision type.");
            }

            // Unlike arrests, an empty citation history adds no placeholder line; the section is
            // left out.
            if (ped.CitationHistory != null && ped.CitationHistory.Count > 0)
            {
                sb.AppendLine();
                // Neither list is reordered here, so the "oldest first" and "most recent first"
                // headings match only if the stored histories already follow those orders.
                sb.AppendLine("CITATION HISTORY (most recent first):");
                int n = 1;
                foreach (var c in ped.CitationHistory)
                {
                    if (c == null) continue;
                    sb.AppendLine($"  {n++}. {c.IssuedAt:yyyy-MM-dd} — {c.Charge}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("Write the supervision order for the most plausible felony from the history above.");
            sb.AppendLine("Return ONLY the JSON object — no markdown, no commentary.");

            return sb.ToString();
        }

        // ----- parsing -----

        private class ModelOutput
        {
            public string       Offense    { get; set; }
            public string       Reason     { get; set; }
            public List<string> Conditions { get; set; }
        }

        private static ModelOutput ParseModelOutput(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException("OpenAI returned empty content.");
            var trimmed = raw.Trim();
            // Defensive: strip code fences if the model wraps despite jsonMode.
            if (trimmed.StartsWith("```"))
            {
                // Removes the opening fence line, then everything from the last fence on:
                // "```json\n{...}\n```" becomes "{...}". If there is no newline after the opening
                // fence, that line is kept.
                var nl = trimmed.IndexOf('\n');
                if (nl > 0) trimmed = trimmed.Substring(nl + 1);
                var endFence = trimmed.LastIndexOf("```");
                if (endFence > 0) trimmed = trimmed.Substring(0, endFence);
                trimmed = trimmed.Trim();
            }

            ModelOutput parsed;
            try { parsed = _json.Deserialize<ModelOutput>(trimmed); }
            catch (Exception exc)
            {
                // Any deserializer error is rethrown as InvalidOperationException, the one
                // exception type Generate documents for a bad reply.
                throw new InvalidOperationException("OpenAI returned malformed JSON: " + exc.Message, exc);
            }
            // A reply of the JSON literal null deserializes to null rather than throwing, so it is
            // caught here.
            if (parsed == null)
                throw new InvalidOperationException("OpenAI returned a null JSON object.");

            // Clean the conditions list: strip trailing periods, drop blanks,
            // de-dupe, preserve order.
            if (parsed.Conditions != null)
            {
                // Comparison ignores case, so "Obey all laws." and "obey all laws" collapse into
                // one entry, keeping whichever spelling came first.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var clean = new List<string>(parsed.Conditions.Count);
                foreach (var raw2 in parsed.Conditions)
                {
                    if (string.IsNullOrWhiteSpace(raw2)) continue;
                    // Trim runs before TrimEnd, so "Report weekly.. " becomes "Report weekly"; an
                    // entry made only of periods becomes "" and is still kept once.
                    var s = raw2.Trim().TrimEnd('.');
                    if (seen.Add(s)) clean.Add(s);
                }
                parsed.Conditions = clean;
            }

            return parsed;
        }
    }
}
