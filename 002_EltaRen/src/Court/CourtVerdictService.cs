/*
 * Builds a system prompt and a user prompt from one filed case, an optional judge persona and a
 * court phase, sends them as a single chat request, and turns the JSON reply into a Verdict.
 * GenerateVerdict is the entry point: it returns null when no API key is configured or the
 * Advanced Court setting reads as off, and otherwise chains BuildSystemPrompt, BuildUserPrompt,
 * the chat call and ParseVerdict. ParseVerdict strips code fences, reads each field through a list
 * of alias keys, fills in per-charge verdicts or a transcript when the reply omits them, and
 * checks the overall outcome against the phase's allowed words. The phase vocabulary is spelled
 * out in several places (prompt mapping, per-charge rules, MapOverallToPerCharge,
 * ValidateOverallOutcome), and these must stay in agreement. A reply that cannot be used raises
 * InvalidOperationException to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Reports;

namespace EltaRen.Court
{
    /// <summary>
    /// Advanced Court Mode — final-ruling generator. One-turn call: a case
    /// goes in, a structured verdict plus courtroom transcript comes out.
    /// The phase drives a phase-specific verdict vocabulary (citation:
    /// paid/dismissed/overdue; arrestInitial: pending trial / dismissed /
    /// pled down / diverted / convicted; arrestTrial: convicted / dismissed /
    /// pled down / diverted).
    /// </summary>
    internal static class CourtVerdictService
    {
        /// <summary>
        /// Sampling temperature passed unchanged to every chat request this class sends.
        /// </summary>
        private const double Temperature = 0.75;

        // JavaScriptSerializer's default MaxJsonLength is too small for
        // large multi-charge verdict responses, so the limit is raised to
        // 16 MB. Anything bigger still fails fast with a MaxJsonLength error.
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer
        {
            MaxJsonLength = 16 * 1024 * 1024,
        };

        /// <summary>Result of <see cref="GenerateVerdict"/>.</summary>
        public class Verdict
        {
            /// <summary>
            /// One of: "Dismissed", "Paid", "Overdue", "Pending Trial",
            /// "Convicted", "Pled Down", "Diverted".
            /// </summary>
            public string OverallOutcome { get; set; }
            /// <summary>
            /// Penalty fields are nullable: the prompt asks for null on dismissals and acquittals
            /// and 0 for a penalty type that is not part of the sentence, so null and 0 carry
            /// different meanings to callers.
            /// </summary>
            public int?   JailDays                { get; set; }
            public int?   Fine                    { get; set; }
            public int?   CommunityServiceHours   { get; set; }
            public int?   ProbationMonths         { get; set; }
            public string SentenceReasoning       { get; set; }
            /// <summary>
            /// Starts as an empty list so ParseVerdict and SynthesisePerChargeVerdicts can Add to
            /// it and test Count without a null check.
            /// </summary>
            public List<ChargeVerdict> PerCharge
            {
                get;
                set;
            } = new List<ChargeVerdict>();
            /// <summary>
            /// Never left null by ParseVerdict: a placeholder holding only the ruling is created
            /// when the reply has no usable transcript object.
            /// </summary>
            public CourtroomTranscript Transcript { get; set; }
        }

        /// <summary>
        /// The phase selects the prompt role (prosecutor at arraignment, judge otherwise), whether
        /// the judge persona is included, the per-charge vocabulary, and the set of overallOutcome
        /// strings ValidateOverallOutcome accepts.
        /// </summary>
        public enum Phase { Citation, ArrestInitial, ArrestTrial }

        /// <summary>Generate the verdict + transcript for a single case.</summary>
        public static Verdict GenerateVerdict(FiledCase c, JudgePersona judge, Phase phase)
        {
            // The case is needed for both prompts and for per-charge synthesis, so a null case is
            // rejected before any other check.
            if (c == null) throw new ArgumentNullException("c");
            // With no key there is no request to make; null is the same "no AI verdict" signal the
            // settings switch below uses.
            if (string.IsNullOrWhiteSpace(Secrets.OpenAiKey)) return null;

            // Kill-switch: the "Advanced Court Mode" toggle OFF means the
            // model does not run; returning null lets callers apply their
            // own fallback path.
            try
            {
                // Only an explicit false skips the model; if Snapshot throws, the catch logs and
                // execution falls through to the request.
                if (!UserSettingsStore.Snapshot().AdvancedCourtEnabled) return null;
            }
            catch (Exception ex)
            {
                // Settings store unreadable → fail OPEN (run the AI)
                // rather than silently disabling court.
                Log.Warn("CourtVerdictService: settings snapshot threw — " + ex.Message);
            }

            // Both prompts are built before any network call, so a failure in prompt building
            // happens before the request is sent.
            var systemPrompt = BuildSystemPrompt(c, judge, phase);
            var userPrompt   = BuildUserPrompt(c, phase);

            var msgs = new List<OpenAiClient.Message>
            {
                new OpenAiClient.Message { role = "system", content = systemPrompt },
                new OpenAiClient.Message { role = "user",   content = userPrompt   },
            };

            // The reply content goes straight to ParseVerdict; any InvalidOperationException it
            // raises is not caught here and reaches the caller.
            var raw = OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey,
                                            msgs, true, Temperature);
            return ParseVerdict(raw, c, phase);
        }

        // ------------------------------------------------------------

        private static string BuildSystemPrompt(FiledCase c, JudgePersona judge, Phase phase)
        {
            var sb = new StringBuilder();
            // Arraignment is framed as a prosecutor's screening, while citation and trial both use
            // the judge role.
            string roleHeader = phase == Phase.ArrestInitial
                ? "DEPUTY DISTRICT ATTORNEY conducting an arraignment review"
                : "PRESIDING TRIAL JUDGE";

            sb.AppendLine("You are a " + roleHeader + " in Los Santos County.");
            sb.AppendLine("You are deciding the disposition of a real case and producing a courtroom transcript.");
            sb.AppendLine();

            // Judge persona — full title + name + style paragraph. Skipped
            // at arraignment (DAs screen, they don't rule).
            if (judge != null && phase != Phase.ArrestInitial)
            {
                sb.AppendLine("=== YOUR IDENTITY ===");
                sb.AppendLine("You are " + judge.HonorificTitle + " (" + judge.FullName + ").");
                // Any shift value other than Day is described as the night shift.
                sb.AppendLine("Shift: " + (judge.Shift == JudgeShift.Day ? "Day, 0700–1900" : "Night, 1900–0700") + ".");
                sb.AppendLine("Your demeanor, biases, and verbal tics — let these MOVE the verdict and the sentence, not just color the narrative:");
                // The persona's style text is inserted verbatim, and the line above tells the
                // model to let it change the outcome, not only the wording.
                sb.AppendLine(judge.Style);
                sb.AppendLine();
            }

            sb.AppendLine("=== HOW YOU RULE ===");
            sb.AppendLine("Cases vary. Some convictions are obvious; some dismissals are obvious; many cases are in the middle. Read the evidence honestly. Per the user's design intent:");
            sb.AppendLine("  • Weight the OFFICER NARRATIVE + supporting reports + per-charge evidence linkage as PROSECUTION strength.");
            sb.AppendLine("  • Weight DEFENDANT'S RECORD (prior arrests, supervision, personality flags) when sentencing — NEVER for guilt on the current charges.");
            sb.AppendLine("  • Multi-count arrests: rule on EACH CHARGE INDEPENDENTLY. Mixed verdicts are normal and expected.");
            sb.AppendLine("  • Your judicial style genuinely influences outcomes. A hard-on-crime judge convicts more. A defense-sympathetic judge dismisses more. Stick to who you are.");
            sb.AppendLine();

            sb.AppendLine("=== SENTENCING ===");
            sb.AppendLine("Baseline statutory ranges (use the FULL range — don't cluster sentences at the low end):");
            // These ranges are prompt text only; nothing in ParseVerdict checks returned jail
            // days, fines or probation against them.
            sb.AppendLine("  • FELONY      :   1–10 YEARS jail (365–3650 days)  · $2,500–$25,000 fine · 24–60 months probation");
            sb.AppendLine("  • MISDEMEANOR :   3 MONTHS–1 YEAR jail (90–365 days) · $500–$5,000 fine  · 12–36 months probation");
            sb.AppendLine("  • INFRACTION  :   0 days jail                       · $100–$500 fine    · 0 months probation");
            sb.AppendLine();
            sb.AppendLine("DEFAULT SENTENCE PHILOSOPHY — read this carefully:");
            sb.AppendLine("  • A normal first-offense FELONY conviction with no special mitigation should land in the 1–3 year range — NOT a few months.");
            sb.AppendLine("  • A serious felony (weapons, drug trafficking, violent) with any aggravator should land 3–7 years.");
            sb.AppendLine("  • A misdemeanor conviction with priors or aggravators should land 6 months–1 year — not 30 days.");
            sb.AppendLine("  • If you're handing out 90-day felony sentences or 30-day misdemeanor sentences, you are SENTENCING TOO LIGHTLY. Push higher.");
            sb.AppendLine("  • Sentences shorter than the low end of the range require EXPLICIT mitigation in sentencingReasoning — they're the exception, not the rule.");
            sb.AppendLine();
            sb.AppendLine("You MAY deviate from these ranges with explicit justification in sentencingReasoning:");
            sb.AppendLine("  • Mitigating (genuine first offense / full cooperation / minor harm): down to ~70% of low end.");
            sb.AppendLine("  • Aggravating (repeat offender / weapon use / harm to victim / on supervision): up to ~150% of high end.");
            sb.AppendLine("  • Extreme circumstances (death of victim, ringleader, multi-state implications): up to ~300% with clear reasoning. Multi-decade sentences are appropriate for the most serious cases.");
            sb.AppendLine();
            sb.AppendLine("MIXED-VERDICT SENTENCING (multi-count arrests):");
            // Sentence aggregation across counts is left to the model; the parsed Verdict holds
            // one total per penalty type, not per-count penalties.
            sb.AppendLine("  • Jail days: STACK like real consecutive sentencing for serious cases — sum the convicted counts. For minor counts (citations, infractions) take the maximum (concurrent). This is your discretion based on case severity.");
            sb.AppendLine("  • Fines: SUM across convicted counts.");
            sb.AppendLine("  • Community service: SUM across convicted counts.");
            sb.AppendLine("  • Probation: take the MAXIMUM single-count probation period (probation runs concurrent by statute).");
            sb.AppendLine();

            sb.AppendLine("=== TRANSCRIPT STYLE ===");
            sb.AppendLine("Five sections, all required for trial; defense + sentencing may be null for citations and arrest-initial:");
            sb.AppendLine("  • opening    — prosecution's framing of the case in 2-4 sentences. What they're seeking.");
            sb.AppendLine("  • evidence   — what was actually presented: the narrative, supporting reports, the physical evidence. Reference items by name. 2-4 sentences.");
            sb.AppendLine("  • defense    — defense counsel's argument (trial only): motions to suppress, alternative explanations, mitigation. 2-4 sentences. NULL for citation + arraignment.");
            sb.AppendLine("  • ruling     — YOUR ruling, in YOUR voice. If multi-count, address each charge by name with a one-sentence reason. 3-6 sentences total.");
            sb.AppendLine("  • sentencing — sentencing reasoning. Cite which factors aggravated, which mitigated. Note any deviation from statutory range. 2-4 sentences. NULL on dismissals + acquittals (nothing to sentence).");
            sb.AppendLine();

            // Phase-specific per-charge vocabulary is placed between the transcript guidance and
            // the output schema so the schema can refer to it as the phase vocabulary above.
            AppendPhaseVerdictRules(sb, phase);
            sb.AppendLine();

            sb.AppendLine("=== OUTPUT SCHEMA ===");
            sb.AppendLine("Output a single JSON object, no markdown fences:");
            sb.AppendLine("{");
            sb.AppendLine("  \"perChargeVerdicts\": [");
            sb.AppendLine("    {\"charge\": \"<charge label, copy verbatim from the case>\", \"verdict\": \"<from phase vocabulary above>\", \"reasoning\": \"<1-2 sentence rationale>\"}");
            sb.AppendLine("  ],");
            sb.AppendLine("  \"overallOutcome\": \"<see mapping below>\",");
            sb.AppendLine("  \"jailDays\": <int or null>,");
            sb.AppendLine("  \"fine\": <int or null>,");
            sb.AppendLine("  \"communityServiceHours\": <int or null>,");
            sb.AppendLine("  \"probationMonths\": <int or null>,");
            sb.AppendLine("  \"sentenceReasoning\": \"<plain-English explanation of the sentence, or null for dismissals>\",");
            sb.AppendLine("  \"transcript\": {");
            sb.AppendLine("    \"opening\": \"...\", \"evidence\": \"...\", \"defense\": \"...\" or null,");
            sb.AppendLine("    \"ruling\": \"...\", \"sentencing\": \"...\" or null");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("overallOutcome mapping (must be ONE of these strings — case-sensitive):");
            // These strings must match the sets in ValidateOverallOutcome exactly, including case;
            // a word added here but not there makes every reply using it fail validation.
            if (phase == Phase.Citation)
            {
                sb.AppendLine("  • \"Dismissed\"  — citation thrown out, no fine owed");
                sb.AppendLine("  • \"Paid\"       — guilty / pled / pay fine");
                sb.AppendLine("  • \"Overdue\"    — failure-to-appear with default penalties");
            }
            else if (phase == Phase.ArrestInitial)
            {
                sb.AppendLine("  • \"Pending Trial\" — at least one count survives → trial scheduled");
                sb.AppendLine("  • \"Dismissed\"     — all counts dropped at arraignment");
                sb.AppendLine("  • \"Diverted\"      — diversion program in lieu of trial");
                sb.AppendLine("  • \"Pled Down\"     — early plea, sentence applies, no trial");
                sb.AppendLine("  • \"Convicted\"     — straight to sentencing (rare; only on overwhelming evidence + admission)");
            }
            else
            {
                sb.AppendLine("  • \"Dismissed\" — all surviving counts dismissed at trial");
                sb.AppendLine("  • \"Diverted\"  — diversion program from the bench");
                sb.AppendLine("  • \"Pled Down\" — plea deal mid-trial");
                sb.AppendLine("  • \"Convicted\" — guilty on at least one count, sentence applies");
            }
            sb.AppendLine();
            sb.AppendLine("RULES:");
            sb.AppendLine("  1. JSON only. No markdown fences. No preamble.");
            // One entry per count matters downstream: SynthesisePerChargeVerdicts also produces
            // one entry per duplicate charge string, so both paths give the same shape.
            sb.AppendLine("  2. perChargeVerdicts must list EVERY charge from the case. Where a charge is");
            sb.AppendLine("     presented as \"N counts of X\", emit N separate verdict objects all with");
            sb.AppendLine("     charge=\"X\" — they can share the same verdict + reasoning (real courts");
            sb.AppendLine("     typically rule consistently across same-charge counts), but each count");
            sb.AppendLine("     must appear as its own entry so sentencing aggregates correctly.");
            sb.AppendLine("  3. Don't invent facts not in the case data. If the narrative is thin, that's a prosecution problem — say so in the ruling.");
            sb.AppendLine("  4. If sentencing applies, ALL applicable penalty fields must be set (0 not null for fields that aren't part of this sentence type, e.g. jailDays:0 for a fine-only result).");
            sb.AppendLine("  5. If outcome is Dismissed / Acquitted across the board, set all penalty fields to null AND sentencing to null.");

            // The charge catalog block is optional and only appended when it returns text, so an
            // empty catalog leaves the prompt ending at the rules.
            var catalogBlock = Data.ChargeCatalogContext.BuildPromptBlock();
            if (!string.IsNullOrEmpty(catalogBlock))
            {
                sb.AppendLine();
                sb.AppendLine(catalogBlock);
            }

            // Tone + prioritisation guidance.
            string toneBlock = Reports.AiToneGuidance.BuildPromptBlock();
            // Tone guidance follows the same pattern: appended last and only when non-empty.
            if (!string.IsNullOrEmpty(toneBlock))
            {
                sb.AppendLine();
                sb.AppendLine(toneBlock);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds the per-charge verdict words for the phase; the words differ from the
        /// overallOutcome words, and MapOverallToPerCharge converts between them when the model
        /// skips per-charge output.
        /// </summary>
        private static void AppendPhaseVerdictRules(StringBuilder sb, Phase phase)
        {
            switch (phase)
            {
                case Phase.Citation:
                    sb.AppendLine("=== PHASE: TRAFFIC COURT ===");
                    sb.AppendLine("This is a citation (infraction). Per-charge vocabulary:");
                    // Citation per-charge words are Convicted, Pled Down, Diverted and Dismissed,
                    // which is why MapOverallToPerCharge turns the citation outcomes Paid and
                    // Overdue into Convicted.
                    sb.AppendLine("  • \"Convicted\"   — responsible as charged, fine owed");
                    sb.AppendLine("  • \"Pled Down\"   — responsible to a reduced version, reduced fine");
                    sb.AppendLine("  • \"Diverted\"    — deferred judgment / traffic school");
                    sb.AppendLine("  • \"Dismissed\"   — citation thrown out");
                    sb.AppendLine("Defense field MAY be null (citation court is summary).");
                    break;
                case Phase.ArrestInitial:
                    sb.AppendLine("=== PHASE: ARRAIGNMENT / DA SCREENING ===");
                    sb.AppendLine("This is the arraignment / preliminary review. Your job is filtering counts BEFORE trial. Per-charge vocabulary:");
                    // "Survived to Trial" is the word BuildUserPrompt later tells the trial phase
                    // to look for when re-using arraignment rulings.
                    sb.AppendLine("  • \"Survived to Trial\"      — proceed on this count");
                    sb.AppendLine("  • \"Dismissed at Arraignment\" — drop this count (insufficient PC, double jeopardy, etc.)");
                    sb.AppendLine("  • \"Pled Down\"               — early plea on this count, no trial");
                    sb.AppendLine("  • \"Diverted\"                — diversion on this count");
                    sb.AppendLine("Defense field MUST be null (no defense argument at arraignment).");
                    sb.AppendLine("Sentencing field is null UNLESS the overall outcome is Pled Down/Convicted/Diverted with immediate penalties.");
                    break;
                case Phase.ArrestTrial:
                    sb.AppendLine("=== PHASE: TRIAL ===");
                    sb.AppendLine("Only the counts that survived arraignment go to trial. Per-charge vocabulary:");
                    sb.AppendLine("  • \"Convicted\"  — guilty after trial");
                    sb.AppendLine("  • \"Acquitted\"  — not guilty after trial");
                    sb.AppendLine("  • \"Dismissed\"  — dismissed mid-trial (motion granted, prosecution rested without prima facie case)");
                    sb.AppendLine("  • \"Pled Down\"  — mid-trial plea on this count");
                    sb.AppendLine("All five transcript sections required (defense + sentencing populated when applicable).");
                    break;
            }
        }

        /// <summary>
        /// Renders the case as labelled sections: header, defendant with optional record, charges,
        /// optional arraignment results, narrative, optional supervisor review, evidence and linked
        /// reports.
        /// </summary>
        private static string BuildUserPrompt(FiledCase c, Phase phase)
        {
            var sb = new StringBuilder();

            sb.AppendLine("=== CASE ===");
            sb.AppendLine("Type: " + c.Type);
            sb.AppendLine(string.Format("Filed: {0:yyyy-MM-dd HH:mm}", c.FiledAt));
            sb.AppendLine("Filed by: Officer " + (c.OfficerName ?? "(unknown)"));
            sb.AppendLine();

            sb.AppendLine("=== DEFENDANT ===");
            sb.AppendLine("Name: " + (c.PedName ?? "(unidentified)"));
            // The DOB line is skipped entirely when empty, so the model sees no placeholder for
            // it.
            if (!string.IsNullOrEmpty(c.PedDob)) sb.AppendLine("DOB: " + c.PedDob);
            // Lookup profile from records cache for priors / status
            AppendDefendantRecord(sb, c.PedId);
            sb.AppendLine();

            sb.AppendLine("=== CHARGES ON THIS CASE ===");
            // Case type is compared case-sensitively with "citation"; any other value, including a
            // differently cased one, takes the arrest path with AllCharges and severity.
            if (c.Type == "citation")
            {
                sb.AppendLine(string.Format("  • {0}   (current fine: ${1})", c.Charge, c.Fine));
                sb.AppendLine("Severity: Infraction");
            }
            else
            {
                // Multi-count charges arrive as duplicate strings in AllCharges.
                // Render "N counts of X" when count > 1 so the model knows
                // to rule on N separate counts.
                if (c.AllCharges != null && c.AllCharges.Count > 0)
                {
                    // Counting is case-insensitive and the first spelling seen is kept. Example:
                    // ["Theft", "Assault", "theft"] gives counts {Theft:2, Assault:1} and order
                    // [Theft, Assault], rendered as "2 counts of Theft" then "Assault".
                    var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var order  = new List<string>();
                    foreach (var raw in c.AllCharges)
                    {
                        // Blank entries are skipped so they are neither counted nor listed.
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        if (counts.ContainsKey(raw)) counts[raw]++;
                        else { counts[raw] = 1; order.Add(raw); }
                    }
                    // Iterating the order list, not the dictionary, keeps charges in their
                    // first-appearance order.
                    foreach (var label in order)
                    {
                        int n = counts[label];
                        if (n > 1)
                            sb.AppendLine(string.Format("  • {0} counts of {1}", n, label));
                        else
                            sb.AppendLine("  • " + label);
                    }
                }
                else
                {
                    sb.AppendLine("  • " + c.PrimaryCharge);
                }
                // A missing severity is presented to the model as misdemeanor.
                sb.AppendLine("Severity: " + (c.Severity ?? "misdemeanor"));

                // Only the trial phase gets earlier per-charge rulings, and only when the case
                // already stores some, so the model can copy non-surviving counts rather than
                // re-rule them.
                if (phase == Phase.ArrestTrial && c.PerChargeVerdicts != null && c.PerChargeVerdicts.Count > 0)
                {
                    // Restore arraignment rulings so trial doesn't re-decide
                    // counts that were already filtered. Only the survivors go
                    // through trial review.
                    sb.AppendLine();
                    sb.AppendLine("=== ARRAIGNMENT FILTERED THESE COUNTS ===");
                    foreach (var pc in c.PerChargeVerdicts)
                        sb.AppendLine("  • " + pc.Charge + ": " + pc.Verdict);
                    sb.AppendLine("Only the \"Survived to Trial\" counts go to trial. RE-USE the arraignment's verdicts for the others — copy them verbatim into perChargeVerdicts.");
                }
            }
            sb.AppendLine();

            sb.AppendLine("=== OFFICER NARRATIVE ===");
            sb.AppendLine(string.IsNullOrWhiteSpace(c.Narrative) ? "(no narrative provided)" : c.Narrative);
            sb.AppendLine();

            // Supervisor's case-strength review stamped on the case, if any.
            // It's the supervisor's perspective, not the truth of the case,
            // but it flags strengths and weak points before the model rules.
            if (c.Review != null && !string.IsNullOrWhiteSpace(c.Review.Take))
            {
                sb.AppendLine("=== SUPERVISOR'S CASE-STRENGTH REVIEW ===");
                sb.AppendLine("The arresting officer's supervisor previewed this case before it reached you.");
                if (!string.IsNullOrWhiteSpace(c.Review.Take))
                    sb.AppendLine("Take: " + c.Review.Take);
                if (c.Review.Wins != null && c.Review.Wins.Count > 0)
                {
                    sb.AppendLine("Strengths the supervisor flagged:");
                    foreach (var w in c.Review.Wins) sb.AppendLine("  + " + w);
                }
                if (c.Review.Improvements != null && c.Review.Improvements.Count > 0)
                {
                    sb.AppendLine("Weaknesses the supervisor flagged:");
                    foreach (var w in c.Review.Improvements) sb.AppendLine("  - " + w);
                }
                sb.AppendLine();
            }

            sb.AppendLine("=== PHYSICAL EVIDENCE OFFERED ===");
            if (c.Evidence != null && c.Evidence.Count > 0)
            {
                // Each item becomes one line, with optional parts appended in a fixed order.
                // Example: a pistol with quantity "1", source "vehicle" and one supported charge
                // renders as "  • pistol — 1 [vehicle] → supports: <charge>".
                foreach (var ev in c.Evidence)
                {
                    sb.Append("  • " + (ev.ItemName ?? "(unnamed item)"));
                    if (!string.IsNullOrWhiteSpace(ev.Quantity)) sb.Append(" — " + ev.Quantity);
                    if (!string.IsNullOrWhiteSpace(ev.Source))   sb.Append(" [" + ev.Source + "]");
                    if (ev.SupportedCharges != null && ev.SupportedCharges.Count > 0)
                        sb.Append(" → supports: " + string.Join(", ", ev.SupportedCharges));
                    if (!string.IsNullOrWhiteSpace(ev.Notes))
                        sb.Append(" — notes: " + ev.Notes);
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("  (no physical evidence on file)");
            }
            sb.AppendLine();

            sb.AppendLine("=== SUPPORTING REPORTS LINKED TO THIS CASE ===");
            try
            {
                // Linked reports are listed by type, officer and status only; their contents are
                // not included in the prompt.
                var linked = ReportStore.ForCase(c.Id);
                if (linked == null || linked.Count == 0)
                {
                    sb.AppendLine("  (no supporting reports on file)");
                }
                else
                {
                    foreach (var r in linked)
                        sb.AppendLine("  • " + r.Type + " report by Officer " + (r.OfficerName ?? "?") + " — status " + (r.Status ?? "?"));
                }
            }
            catch (Exception ex)
            {
                // A lookup failure is written into the prompt text instead of being thrown, so the
                // request still goes ahead and the model sees that reports could not be read.
                sb.AppendLine("  (report lookup failed: " + ex.Message + ")");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends the defendant's legal status, personality flags, prior counts and up to five
        /// recent arrests from the records cache; any exception is logged and leaves whatever lines
        /// were already written.
        /// </summary>
        private static void AppendDefendantRecord(StringBuilder sb, string identityKey)
        {
            // No identity key means no lookup and no record lines at all.
            if (string.IsNullOrWhiteSpace(identityKey)) return;
            try
            {
                // Only the recent-records list is searched, matching identity keys
                // case-insensitively; a defendant absent from it gets no priors section.
                var rec = RecordsStore.GetRecent()
                    .FirstOrDefault(r => r != null && string.Equals(r.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase));
                if (rec == null) return;

                var supBits = new List<string>();
                if (rec.Wanted)      supBits.Add("OPEN WARRANT");
                if (rec.OnProbation) supBits.Add("currently on probation");
                if (rec.OnParole)    supBits.Add("currently on parole");
                // Status parts are joined on one line only when at least one applies.
                if (supBits.Count > 0) sb.AppendLine("Legal status: " + string.Join(" · ", supBits));
                if (rec.PersonalityFlags != null && rec.PersonalityFlags.Count > 0)
                    sb.AppendLine("Known personality flags: " + string.Join(", ", rec.PersonalityFlags));

                // Arrests with any severity other than felony or misdemeanor are counted in
                // neither total, while every citation entry counts.
                int felonies = 0, misds = 0;
                if (rec.ArrestHistory != null)
                    foreach (var h in rec.ArrestHistory)
                    {
                        if (string.Equals(h.Severity, "felony", StringComparison.OrdinalIgnoreCase)) felonies++;
                        else if (string.Equals(h.Severity, "misdemeanor", StringComparison.OrdinalIgnoreCase)) misds++;
                    }
                int cites = rec.CitationHistory != null ? rec.CitationHistory.Count : 0;
                // Printed whenever a record is found, so a clean record shows "Priors: 0 felony ·
                // 0 misdemeanor · 0 citation(s)".
                sb.AppendLine(string.Format("Priors: {0} felony · {1} misdemeanor · {2} citation(s)", felonies, misds, cites));

                if (rec.ArrestHistory != null && rec.ArrestHistory.Count > 0)
                {
                    sb.AppendLine("Recent arrest history (most recent first):");
                    int n = 0;
                    // Sorting by arrest time descending and stopping at five keeps only the newest
                    // five arrests; ties keep their original order.
                    foreach (var h in rec.ArrestHistory.OrderByDescending(x => x.ArrestedAt))
                    {
                        if (n >= 5) break;
                        sb.AppendLine(string.Format("  • {0:yyyy-MM-dd} {1} — {2}",
                            h.ArrestedAt,
                            h.PrimaryCharge ?? "(charge?)",
                            h.Outcome ?? "(outcome?)"));
                        n++;
                    }
                }
            }
            catch (Exception ex) { Log.Info("CourtVerdictService: defendant record lookup failed — " + ex.Message); }
        }

        /// <summary>
        /// Turns the raw reply into a Verdict or throws InvalidOperationException; every field is
        /// read through alias lists so variant key names from the model are still accepted.
        /// </summary>
        private static Verdict ParseVerdict(string rawContent, FiledCase c, Phase phase)
        {
            if (string.IsNullOrWhiteSpace(rawContent))
                throw new InvalidOperationException("Empty model response.");

            string payload = rawContent.Trim();
            // Handles a fenced reply. Example: "```json\n{...}\n```" drops everything up to the
            // first newline, then everything from the last fence on, leaving "{...}".
            if (payload.StartsWith("```"))
            {
                int nl = payload.IndexOf('\n');
                if (nl > 0) payload = payload.Substring(nl + 1);
                int closing = payload.LastIndexOf("```");
                if (closing > 0) payload = payload.Substring(0, closing);
                payload = payload.Trim();
            }

            Dictionary<string, object> root;
            // JavaScriptSerializer returns nested objects as dictionaries and arrays as
            // collections, which is why the code below tests values against IDictionary and
            // IEnumerable.
            try { root = _json.Deserialize<Dictionary<string, object>>(payload); }
            catch (Exception ex)
            {
                // Surface the actual prefix of the model's response so the
                // failure log shows whether the model produced error text, a
                // refusal, a half-finished JSON object, or pure prose.
                Log.Info("CourtVerdictService: raw model content (first 500 chars): " + Truncate(payload, 500));
                throw new InvalidOperationException("Model returned non-JSON content: " + ex.Message, ex);
            }
            // A bare JSON null deserializes without error but yields no root object.
            if (root == null) throw new InvalidOperationException("Model JSON was null.");

            var v = new Verdict();
            // For each field the first alias present with a non-null value wins, in the listed
            // order.
            v.OverallOutcome       = AsString(root, "overallOutcome", "outcome", "finalOutcome");
            v.JailDays             = AsNullableInt(root, "jailDays", "jail", "daysJail");
            v.Fine                 = AsNullableInt(root, "fine", "fineAmount");
            v.CommunityServiceHours = AsNullableInt(root, "communityServiceHours", "communityService");
            v.ProbationMonths      = AsNullableInt(root, "probationMonths", "probation");
            v.SentenceReasoning    = AsString(root, "sentenceReasoning", "sentencingReasoning", "sentenceRationale");

            var perChargeObj = FirstValue(root, "perChargeVerdicts", "verdicts", "chargeVerdicts", "charges");
            // Strings are excluded because a string is itself IEnumerable of characters and would
            // otherwise be walked item by item.
            if (perChargeObj is IEnumerable list && !(perChargeObj is string))
            {
                foreach (var item in list)
                {
                    var d = item as IDictionary;
                    // Array items that are not JSON objects are skipped.
                    if (d == null) continue;
                    var cv = new ChargeVerdict
                    {
                        Charge    = AsString(d, "charge", "chargeName", "label", "name"),
                        Verdict   = AsString(d, "verdict", "outcome", "ruling", "disposition"),
                        Reasoning = AsString(d, "reasoning", "rationale", "explanation"),
                    };
                    // An entry lacking a charge or verdict is dropped; if every entry is dropped
                    // the synthesis path below runs as though none were given.
                    if (!string.IsNullOrWhiteSpace(cv.Charge) && !string.IsNullOrWhiteSpace(cv.Verdict))
                        v.PerCharge.Add(cv);
                }
            }

            // Some model responses ignore the perChargeVerdicts schema and
            // hand back only an overallOutcome. Synthesise a per-charge list
            // from the case's own charge labels and the overall verdict
            // mapped onto the phase's vocabulary.
            if (v.PerCharge.Count == 0)
            {
                Log.Info(string.Format("CourtVerdictService: model omitted perChargeVerdicts on phase {0} — synthesising from overallOutcome='{1}'. Raw content (first 500): {2}",
                    phase, v.OverallOutcome, Truncate(payload, 500)));
                // Synthesis uses the overall outcome, so per-charge entries are filled even when
                // that outcome later fails validation.
                SynthesisePerChargeVerdicts(v, c, phase);
            }

            // Reached only when neither the reply nor the case supplied any charge label.
            if (v.PerCharge.Count == 0)
                throw new InvalidOperationException("Model response had no perChargeVerdicts and case had no charges to synthesise from.");

            // A transcript value that is not a JSON object is treated as absent and gets the
            // placeholder below.
            var transcriptRaw = FirstValue(root, "transcript", "courtroomTranscript", "trial") as IDictionary;
            if (transcriptRaw != null)
            {
                v.Transcript = new CourtroomTranscript
                {
                    Opening    = AsString(transcriptRaw, "opening", "openingStatement", "framing"),
                    Evidence   = AsString(transcriptRaw, "evidence", "evidencePresented", "evidenceSection"),
                    Defense    = AsString(transcriptRaw, "defense", "defenseArgument"),
                    Ruling     = AsString(transcriptRaw, "ruling", "judgeRuling", "decision"),
                    Sentencing = AsString(transcriptRaw, "sentencing", "sentencingStatement", "sentence"),
                };
            }
            if (v.Transcript == null)
            {
                // The model decided a verdict but skipped the prose: drop in
                // a minimal placeholder transcript carrying the outcome.
                Log.Info(string.Format("CourtVerdictService: model omitted transcript on phase {0} — synthesising empty placeholder. Raw content (first 500): {1}",
                    phase, Truncate(payload, 500)));
                // The placeholder carries only the ruling; the other transcript sections stay
                // null.
                v.Transcript = new CourtroomTranscript
                {
                    Ruling = v.OverallOutcome ?? "(no ruling text provided)",
                };
            }

            // Validation runs last, after per-charge and transcript handling. Example: a reply
            // with no overallOutcome still gets per-charge entries marked Convicted and a
            // placeholder ruling, then throws "overallOutcome missing."
            ValidateOverallOutcome(v.OverallOutcome, phase);
            return v;
        }

        // ----------------- synthesis fallbacks (partial-schema guardrails) -----------------

        private static void SynthesisePerChargeVerdicts(Verdict v, FiledCase c, Phase phase)
        {
            // Pull charge labels the same way the prompt builder does so
            // multi-count charges produce one identical per-charge entry
            // per count.
            var labels = new List<string>();
            // Labels are gathered as in BuildUserPrompt but without grouping, so ["Theft",
            // "Theft"] yields two entries, one per count.
            if (c.Type == "citation")
            {
                if (!string.IsNullOrWhiteSpace(c.Charge)) labels.Add(c.Charge);
            }
            else
            {
                if (c.AllCharges != null) labels.AddRange(c.AllCharges.Where(s => !string.IsNullOrWhiteSpace(s)));
                // PrimaryCharge is used only when AllCharges gives no non-blank labels.
                if (labels.Count == 0 && !string.IsNullOrWhiteSpace(c.PrimaryCharge)) labels.Add(c.PrimaryCharge);
            }

            // Every synthesised entry gets the same mapped verdict and a fixed reasoning string
            // marking it as generated.
            string verdict = MapOverallToPerCharge(v.OverallOutcome, phase);
            const string reasoning = "Synthesised from overall outcome (model omitted per-charge breakdown).";

            foreach (var lab in labels)
            {
                v.PerCharge.Add(new ChargeVerdict
                {
                    Charge    = lab,
                    Verdict   = verdict,
                    Reasoning = reasoning,
                });
            }
        }

        /// <summary>
        /// Map the case-level <see cref="Verdict.OverallOutcome"/> word
        /// onto the per-charge word in the phase's vocabulary.
        /// </summary>
        private static string MapOverallToPerCharge(string overallOutcome, Phase phase)
        {
            // A null outcome is switched as an empty string and reaches the default branch.
            switch (overallOutcome ?? "")
            {
                // Dismissal is the one outcome whose per-charge word depends on phase, since
                // arraignment uses "Dismissed at Arraignment".
                case "Dismissed":     return phase == Phase.ArrestInitial ? "Dismissed at Arraignment" : "Dismissed";
                case "Pending Trial":  return "Survived to Trial";
                case "Convicted":     return "Convicted";
                case "Pled Down":     return "Pled Down";
                case "Diverted":      return "Diverted";
                case "Paid":          return "Convicted"; // citation "paid" == responsible as charged
                case "Overdue":       return "Convicted"; // FTA = responsible by default
                // Unrecognised outcomes pass through unchanged as the per-charge word; only a null
                // outcome becomes "Convicted".
                default:              return overallOutcome ?? "Convicted";
            }
        }

        /// <summary>First non-null value across multiple keys.</summary>
        private static object FirstValue(IDictionary d, params string[] keys)
        {
            // Returns the value of the first listed key that is present and non-null. Example:
            // {"overallOutcome": null, "outcome": "Convicted"} looked up with ("overallOutcome",
            // "outcome") returns "Convicted".
            if (d == null) return null;
            foreach (var k in keys)
            {
                if (d.Contains(k))
                {
                    var v = d[k];
                    if (v != null) return v;
                }
            }
            return null;
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The ellipsis is added after cutting, so a truncated result is max + 1 characters
            // long.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        private static void ValidateOverallOutcome(string outcome, Phase phase)
        {
            if (string.IsNullOrWhiteSpace(outcome))
                throw new InvalidOperationException("overallOutcome missing.");
            // Membership uses the default comparer, so matching is case-sensitive: "convicted" is
            // rejected for every phase.
            var allowed = phase == Phase.Citation ? new HashSet<string> { "Dismissed", "Paid", "Overdue" }
                        : phase == Phase.ArrestInitial ? new HashSet<string> { "Pending Trial", "Dismissed", "Diverted", "Pled Down", "Convicted" }
                        : new HashSet<string> { "Dismissed", "Diverted", "Pled Down", "Convicted" };
            if (!allowed.Contains(outcome))
                throw new InvalidOperationException(string.Format("overallOutcome '{0}' not in phase {1} vocabulary.", outcome, phase));
        }

        // ------ IDictionary helpers --------------------------------------------

        private static string AsString(IDictionary d, params string[] keys)
        {
            // Non-string values are converted with ToString, so a numeric 5 becomes "5".
            return FirstValue(d, keys)?.ToString();
        }

        private static int? AsNullableInt(IDictionary d, params string[] keys)
        {
            object v = FirstValue(d, keys);
            if (v == null) return null;
            // Accepts the numeric types the serializer may produce and numeric strings; anything
            // else, or a missing key, yields null.
            if (v is int ii)     return ii;
            // Inside checked, a long outside the int range throws OverflowException instead of
            // wrapping.
            if (v is long ll)    return checked((int)ll);
            // Math.Round defaults to rounding halves to even, so 2.5 becomes 2 and 3.5 becomes 4;
            // decimals below round the same way.
            if (v is double dd)  return (int)System.Math.Round(dd);
            if (v is decimal dec) return (int)System.Math.Round(dec);
            int parsed;
            // Only whole-number text parses here: "120" gives 120, while "120.5" or "$500" give
            // null.
            if (int.TryParse(v.ToString(), out parsed)) return parsed;
            return null;
        }
    }
}
