using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EltaRen.Activity;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Reports;
using Rage;

namespace EltaRen.Court
{
    /// <summary>
    /// Background service that schedules and resolves LLM court proceedings on
    /// filed cases. Timing is offset from each case's filed time by a random delay; the
    /// per-tick loop polls for cases past due + not yet resolved and generates the
    /// next-phase LLM verdict, falling back to a weighted outcome pick when the
    /// LLM produces none.
    /// </summary>
    internal static class CourtResolver
    {
        private const int TickIntervalMs = 15000;

        private static GameFiber _fiber;
        /// <summary>
        /// The flag is volatile because the loop fiber reads it while Start and Stop write it from
        /// elsewhere.
        /// </summary>
        private static volatile bool _running;
        // Each thread gets its own Random, seeded from a shared one under a lock, because
        // resolves run in parallel background tasks and Random is not thread-safe.
        private static readonly Random _seedRng = new Random();
        private static readonly System.Threading.ThreadLocal<Random> _tlRng =
            new System.Threading.ThreadLocal<Random>(() => { lock (_seedRng) { return new Random(_seedRng.Next()); } });
        private static Random _rng => _tlRng.Value;

        // Tracks case ids with an async LLM resolve currently in flight so a
        // poll tick never launches two concurrent resolves for the same case
        // (which would double-apply verdict mutations).
        private static readonly HashSet<string> _llmInFlight = new HashSet<string>();
        private static readonly object _llmInFlightLock = new object();

        // ── Public API ──────────────────────────────────────────────────────
        public static void Start()
        {
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(Loop, "EltaRen.CourtResolver");
            Log.Info("CourtResolver started.");
        }
        public static void Stop()
        {
            // The loop sees the flag only after its current sleep, so a tick can still start up to
            // 15 s later. Dropping _fiber does not stop the fiber.
            _running = false;
            _fiber = null;
            Log.Info("CourtResolver stopped.");
        }

        private static void Loop()
        {
            // Initial grace delay before the first tick.
            GameFiber.Sleep(2000);
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex) { Log.Error("CourtResolver.Tick threw.", ex); }
                GameFiber.Sleep(TickIntervalMs);
            }
        }
        // Arrests are due 20–30 min after filing, citations 15–20 min.
        public static void Schedule(FiledCase c)
        {
            if (c is null) return;
            // Random.Next's upper bound is exclusive, so arrests get 20–30 minutes and citations
            // 15–20. Any type other than "arrest" gets the citation range.
            int total = c.Type == "arrest" ? _rng.Next(20, 31) : _rng.Next(15, 21);
            c.PhaseStartedAt = DateTime.Now;
            c.ResolutionDueAt = DateTime.Now.AddMinutes(total);
            StampPresidingJudgeIfMissing(c);
        }

        /// <summary>
        /// Bind the case to a specific judge at filing time so
        /// the verdict, journal, and court UI all reference the same person.
        /// Uses the case's OfficerName when present ("Unknown Officer" when missing).
        /// Active judges get priority; falls back to any eligible judge.
        /// </summary>
        private static void StampPresidingJudgeIfMissing(FiledCase c)
        {
            if (!string.IsNullOrEmpty(c.PresidingJudgeId)) return;
            try
            {
                // A blank or whitespace officer name is looked up under "Unknown Officer", so
                // every case still gets a roster query.
                var eligible = JudgeRoster.ForOfficer(string.IsNullOrWhiteSpace(c.OfficerName) ? "Unknown Officer" : c.OfficerName);
                // With no eligible judge the case stays unbound, and the later backstop call in
                // ResolveCase will try again.
                if (eligible == null || eligible.Count == 0) return;
                // Prefer an active jurisdiction-gated judge so the bench actually uses them;
                // fall back to anyone eligible.
                var pick = eligible.FirstOrDefault(j => JudgeRoster.IsActive(j)) ?? eligible.First();
                // The id and the display name come from the same pick, so the two never refer to
                // different judges.
                c.PresidingJudgeId = pick.Id;
                c.PresidingJudgeName = pick.HonorificTitle;
            }
            catch (Exception ex)
            {
                Log.Warn("CourtResolver: judge stamp failed for case " + c.Id + " — " + ex.Message);
            }
        }

        private static void ScheduleTrial(FiledCase c)
        {
            if (c is null) return;
            // The trial is due 30–45 minutes after this call, measured from now rather than from
            // filing.
            int total = _rng.Next(30, 46);
            c.PhaseStartedAt = DateTime.Now;
            c.ResolutionDueAt = DateTime.Now.AddMinutes(total);
        }

        /// <summary>
        /// Force a case to resolve immediately.
        /// </summary>
        public static bool ResolveNow(string caseId)
        {
            var c = CourtCaseStore.ById(caseId);
            if (c is null) return false;
            if (IsTerminal(c)) return false;
            // Wait out a background resolve of the same case, then claim the id so none can run
            // meanwhile.
            while (true)
            {
                lock (_llmInFlightLock) { if (_llmInFlight.Add(c.Id)) break; }
                System.Threading.Thread.Sleep(50);
            }
            try
            {
                if (IsTerminal(c)) return false;
                // The due time is pushed into the past, so the case reads as due to anything that
                // checks it.
                c.ResolutionDueAt = DateTime.Now.AddMilliseconds(-1);
                // This resolves synchronously on the caller's thread rather than through the
                // background dispatch used by Tick.
                ResolveCase(c);
            }
            finally
            {
                lock (_llmInFlightLock) { _llmInFlight.Remove(c.Id); }
            }
            CourtCaseStore.NotifyChanged();
            return true;
        }

        // ── Tick: process pending cases ─────────────────────────────────────
        private static void Tick()
        {
            var now = DateTime.Now;
            int dispatched = 0;
            foreach (var c in CourtCaseStore.All())
            {
                if (!NeedsProcessing(c, now)) continue;
                // Serialize per case so two overlapping ticks can't both see
                // the same due case and double-dispatch it. Claim the id under
                // the lock BEFORE launching the background resolve.
                lock (_llmInFlightLock)
                {
                    // The check and the add share one lock, so only one tick can claim an id. The
                    // continue leaves the lock before moving on.
                    if (_llmInFlight.Contains(c.Id)) continue;
                    _llmInFlight.Add(c.Id);
                }
                StartLlmResolve(c);
                dispatched++;
            }
            if (dispatched > 0) Log.Info($"CourtResolver: dispatched {dispatched} verdict task(s).");
        }

        // Runs the LLM verdict off the poll loop. All ResolveCase work happens
        // here in the background task; the lock is released once mutation +
        // notification are done so the next tick may safely resolve the case.
        private static void StartLlmResolve(FiledCase c)
        {
            Task.Run(() =>
            {
                try
                {
                    ResolveCase(c);
                }
                catch (Exception ex)
                {
                    Log.Error("CourtResolver.ResolveCase id=" + c.Id + " crashed in task.", ex);
                }
                finally
                {
                    // The id is released in finally, even when resolution throws. A case that
                    // keeps failing without leaving its pending state is therefore retried every
                    // tick, about every 15 s.
                    lock (_llmInFlightLock) { _llmInFlight.Remove(c.Id); }
                    // Notification runs after the id is released and on every path, including
                    // crashed resolves.
                    try { CourtCaseStore.NotifyChanged(); }
                    catch (Exception ex) { Log.Warn("NotifyChanged threw after LLM resolve: " + ex.Message); }
                }
            });
        }

        private static bool NeedsProcessing(FiledCase c, DateTime now)
        {
            if (c is null) return false;
            // ResolvedAt is checked first, so a stamped case is skipped even if its status fields
            // still read as pending.
            if (c.ResolvedAt.HasValue) return false;          // already terminal
            if (!c.ResolutionDueAt.HasValue) return false;    // no schedule
            if (c.ResolutionDueAt.Value > now) return false;  // not yet due
            return !IsTerminal(c);
        }

        private static bool IsTerminal(FiledCase c)
        {
            // A citation stays open only while its Status is exactly "Pending". The comparison is
            // case-sensitive.
            if (c.Type == "citation") return c.Status != "Pending";
            // Any type other than citation or arrest counts as terminal, so such cases are never
            // dispatched or force-resolved.
            return c.Type != "arrest" || (c.Outcome != "Pending" && c.Outcome != "Pending Trial");
        }

        private static void ResolveCase(FiledCase c)
        {
            try
            {
                // Pin a presiding judge before the LLM prompt is
                // built so the verdict, transcript, and court UI all reference
                // the same person. Schedule usually stamps this at filing
                // time; this is a backstop for cases where it wasn't run.
                StampPresidingJudgeIfMissing(c);

                // The LLM verdict is tried first. If it fails or produces
                // nothing, the weighted-pick resolution below decides the case.
                var phase = PhaseFor(c);
                bool llmApplied = false;

                // Snapshot fields the LLM verdict pipeline mutates/leaves behind,
                // so a mid-generation throw can't strand a half-formed verdict on
                // the case. On failure we restore the snapshot so the case is back
                // in its pre-attempt state before the fallback runs.
                string snapOutcome = c.Outcome, snapStatus = c.Status, snapRuling = c.CourtRuling;
                int snapFine = c.Fine;
                int? snapJail = c.JailDays, snapCommunity = c.CommunityServiceHours, snapProbation = c.ProbationMonths;
                DateTime? snapDue = c.ResolutionDueAt, snapPhaseStart = c.PhaseStartedAt;

                try
                {
                    // Presiding judge stamped above; null when none could be bound.
                    JudgePersona presiding = string.IsNullOrEmpty(c.PresidingJudgeId)
                        ? null
                        : JudgePool.ById(c.PresidingJudgeId);
                    var verdict = CourtVerdictService.GenerateVerdict(c, presiding, phase);
                    if (verdict != null)
                    {
                        ApplyLlmVerdict(c, verdict, phase);
                        // The LLM flags are set only when a verdict came back. A null verdict with
                        // no exception leaves both flags unchanged before the weighted pick runs.
                        c.LlmGenerated = true;
                        c.LlmFailed = false;
                        llmApplied = true;
                    }
                }
                catch (Exception llmEx)
                {
                    Log.Warn($"CourtVerdictService failed for case {c.Id} ({phase}); reverting to OG court system. {llmEx.Message}");
                    // Restore the snapshot taken above, clearing every field
                    // the LLM pipeline may have touched so the case doesn't
                    // end up "half-verdicted".
                    c.Outcome = snapOutcome;
                    c.Status = snapStatus;
                    c.CourtRuling = snapRuling;
                    c.Fine = snapFine;
                    c.JailDays = snapJail;
                    c.CommunityServiceHours = snapCommunity;
                    c.ProbationMonths = snapProbation;
                    c.ResolutionDueAt = snapDue;
                    c.PhaseStartedAt = snapPhaseStart;
                    // Pre-weighted-pick resets.
                    c.PerChargeVerdicts = new List<ChargeVerdict>();
                    c.InitialTranscript = null;
                    c.TrialTranscript = null;
                    c.SentenceReasoning = null;
                    c.LlmGenerated = false;
                    c.LlmFailed = true;
                }

                if (!llmApplied)
                {
                    // No LLM verdict — resolve with the weighted-pick tables.
                    if (c.Type == "citation")
                        ResolveCitation(c);
                    else if (c.Type == "arrest")
                    {
                        // Outcome is read before any phase logic runs. A case that arrives as
                        // "Pending Trial" gets the trial tables, and every other arrest gets the
                        // initial tables.
                        if (c.Outcome == "Pending Trial")
                            ResolveArrestTrial(c);
                        else
                            ResolveArrestInitial(c);
                    }
                }

                // "Pending Trial" is not terminal, so ResolvedAt stays null. The rescheduled due
                // time then brings the case back into a later tick for the trial phase.
                if (IsTerminal(c))
                {
                    c.ResolvedAt = DateTime.Now;
                    LogTerminalResolution(c);
                    if (c.Type == "arrest")
                    {
                        // Best-effort — never fail the resolve pass because
                        // review scheduling failed.
                        try { SupervisorReviewService.ScheduleOutcomeReview(c); }
                        catch (Exception ex) { Log.Warn("ScheduleOutcomeReview failed for " + c.Id + ": " + ex.Message); }
                    }
                    // Terminal events emit individually via LogTerminalResolution() for detail;
                    // don't double-emit a generic "case_resolved".
                }
                else
                {
                    // Non-terminal — continues to next phase (trial)
                    if (c.Type == "arrest" && c.Outcome == "Pending Trial")
                        ActivityLog.Log("case_resolved", "Case continued to trial: " + (c.PedName ?? "Unknown"), c.PrimaryCharge + " · " + c.CourtRuling, c.PedId, c.PedName);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"CourtResolver.ResolveCase id={c?.Id} threw.", ex);
            }
        }

        private static void LogTerminalResolution(FiledCase c)
        {
            string title, body;
            if (c.Type == "citation")
            {
                title = "Citation resolved: " + (c.PedName ?? "Unknown");
                body = c.Status + " · " + c.Charge;
                if (c.Fine > 0) body += $" · ${c.Fine}";
            }
            else
            {
                title = "Arrest resolved: " + (c.PedName ?? "Unknown");
                body = c.Outcome + " · " + c.PrimaryCharge;
                if (c.JailDays.HasValue && c.JailDays.Value > 0) body += $" · {c.JailDays}d jail";
            }
            ActivityLog.Log("case_resolved", title, body, c.PedId, c.PedName);
        }

        // ── Phase + LLM-verdict helpers ────────────────────────────────────
        private static CourtVerdictService.Phase PhaseFor(FiledCase c)
        {
            if (c.Type == "citation") return CourtVerdictService.Phase.Citation;
            if (c.Outcome == "Pending Trial") return CourtVerdictService.Phase.ArrestTrial;
            return CourtVerdictService.Phase.ArrestInitial;
        }

        private static void ApplyLlmVerdict(FiledCase c, CourtVerdictService.Verdict v, CourtVerdictService.Phase phase)
        {
            c.PerChargeVerdicts = v.PerCharge ?? new List<ChargeVerdict>();
            c.SentenceReasoning = v.SentenceReasoning;
            if (phase == CourtVerdictService.Phase.ArrestTrial)
                c.TrialTranscript = v.Transcript;
            else
                c.InitialTranscript = v.Transcript;

            // CourtRuling label: if multiple distinct final verdicts landed on this
            // case (e.g. one count dismissed, another sustained), describe it as
            // a per-charge breakdown so the existing single-string UI doesn't
            // have to change to show it.
            c.CourtRuling = BuildRulingLabel(c, v);

            // Status / Outcome updates per phase
            if (c.Type == "citation")
            {
                // A missing outcome defaults to "Paid", so the citation becomes terminal.
                c.Status = v.OverallOutcome ?? "Paid";
                c.Fine = v.Fine ?? c.Fine;
                // Dismissal zeroes the fine even when the verdict supplied one.
                if (c.Status == "Dismissed") c.Fine = 0;
                c.CommunityServiceHours = v.CommunityServiceHours;
                return;
            }

            // Arrest path
            c.Outcome = v.OverallOutcome ?? "Convicted";
            if (phase == CourtVerdictService.Phase.ArrestInitial && c.Outcome == "Pending Trial")
            {
                // Bail/OR/charges-continue: apply pre-trial fine only, schedule trial.
                c.Fine = (v.Fine.HasValue && v.Fine.Value > 0) ? v.Fine.Value : _rng.Next(500, 5001);
                ScheduleTrial(c);
            }
            else
            {
                // Final verdict — apply sentence components
                c.JailDays = v.JailDays;
                // On the LLM path the final fine replaces the bond fine instead of adding to it. A
                // missing fine becomes 0.
                c.Fine = v.Fine ?? 0;
                c.CommunityServiceHours = v.CommunityServiceHours;
                c.ProbationMonths = v.ProbationMonths;
                // Zero or negative jail from the verdict is stored as no jail, matching the
                // weighted path.
                if (c.JailDays.HasValue && c.JailDays.Value <= 0) c.JailDays = null;
            }
        }

        private static string BuildRulingLabel(FiledCase c, CourtVerdictService.Verdict v)
        {
            // With zero or one per-charge entries the overall outcome is used as is, and a null
            // outcome becomes an empty label.
            if (v.PerCharge == null || v.PerCharge.Count <= 1) return v.OverallOutcome ?? "";
            var groups = (v.PerCharge ?? new List<ChargeVerdict>())
                .Where(p => !string.IsNullOrWhiteSpace(p.Verdict))
                .GroupBy(p => p.Verdict)
                .Select(g => new { Verdict = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count)
                .ToList();
            // Example: three "Guilty" counts give "Guilty on all 3 counts". Two "Guilty" and one
            // "Dismissed" give "Guilty on 2 · Dismissed on 1", largest group first. Entries with a
            // blank verdict are left out of the counts.
            if (groups.Count == 1) return $"{groups[0].Verdict} on all {groups[0].Count} counts";
            var parts = groups.Select(g => $"{g.Verdict} on {g.Count}");
            return string.Join(" · ", parts);
        }

        // ── Citation ────────────────────────────────────────────────────────
        // Citations are civil traffic tickets — LEO has no criminal leverage
        // here. Outcomes are limited to legitimate civil paths: dismissal
        // (DMV/safety-program basis, recalculated fine), reduced charge / plea
        // deal (reduced fine), deferred judgment / traffic school (dismissed
        // on completion of drivers' safety program — community-service stand-in),
        // or guilty as charged.
        private static readonly (string Outcome, int Weight)[] CitationOutcomes = new[]
        {
            ("Dismissal",                     12),
            ("Reduced charge / plea deal",    33),
            ("Deferred judgment / traffic school", 20),
            ("Guilty / responsible as charged",    30),
            ("Trial win",                     3),
            ("Trial loss after contesting",   1),
            ("Failure-to-appear / default penalties", 1),
        };

        // ── Arrest: Initial Court ───────────────────────────────────────────
        private static readonly (string Outcome, int Weight)[] ArrestInitialOutcomes = new[]
        {
            ("Released, no charges filed",       10),
            ("Released on bond / personal recognizance", 20),
            ("Charges filed, case continues",    25),
            ("Case dismissed later",             10),
            ("Diversion / deferred prosecution", 10),
            ("Plea deal",                        18),
            ("Trial win / not guilty",           2),
            ("Trial loss / guilty",              2),
            ("Sentencing after plea or conviction", 3),
        };

        // ── Arrest: Trial Court ─────────────────────────────────────────────
        private static readonly (string Outcome, int Weight)[] ArrestTrialOutcomes = new[]
        {
            ("Plea deal",                        40),
            ("Case dismissed at trial",          20),
            ("Trial win / not guilty",           15),
            ("Trial loss / guilty",              15),
            ("Diversion / deferred prosecution",  5),
            ("Sentencing after plea or conviction", 5),
        };

        // ── Report-linked weighting ─────────────────────────────────────────
        // Filed reports and evidence linked to the case tip outcome
        // distributions toward conviction-favorable outcomes and away from
        // dismissal-favorable ones. The bias scales with the count of linked
        // reports up to a cap, so a thin record still mostly behaves like
        // the base distribution.
        private const double BiasPerReport = 0.18; // ~+18% conviction- or dismissal-favorable per report
        private const double BiasCap = 0.65;       // hard ceiling on total bias

        private static readonly HashSet<string> CitationConvictionFavorable = new HashSet<string>(StringComparer.Ordinal)
        {
            "Guilty / responsible as charged",
            "Trial loss after contesting",
            "Failure-to-appear / default penalties",
        };
        private static readonly HashSet<string> CitationDismissalFavorable = new HashSet<string>(StringComparer.Ordinal)
        {
            "Dismissal",
            "Trial win",
            "Reduced charge / plea deal",
        };
        private static readonly HashSet<string> ArrestConvictionFavorable = new HashSet<string>(StringComparer.Ordinal)
        {
            "Charges filed, case continues",
            "Plea deal",
            "Trial loss / guilty",
            "Sentencing after plea or conviction",
        };
        private static readonly HashSet<string> ArrestDismissalFavorable = new HashSet<string>(StringComparer.Ordinal)
        {
            "Released, no charges filed",
            "Released on bond / personal recognizance",
            "Case dismissed later",
            "Case dismissed at trial",
            "Trial win / not guilty",
        };

        private static void ResolveCitation(FiledCase c)
        {
            var pick = WeightedPick(BiasForLinkedReports(CitationOutcomes, c,
                convictionFavorable: CitationConvictionFavorable,
                dismissalFavorable: CitationDismissalFavorable));
            // A negative stored fine is treated as 0, so reduced and penalty fines never go
            // negative.
            int baseFine = Math.Max(0, c.Fine);

            c.CourtRuling = pick;
            switch (pick)
            {
                // Civil traffic dismissal — recalculated fine reflects DMV / safety-program basis
                case "Dismissal":
                    c.Status = "Dismissed";
                    c.Fine = 0;
                    break;

                // Plea deal — reduced fine, paid. Represents an LEO plea agreement that
                // reduces the citation to a lower-priced ticket.
                case "Reduced charge / plea deal":
                    c.Status = "Paid";
                    // The reduced fine is 50–70% of the original. A 200 fine becomes 100–140.
                    c.Fine = (int)Math.Round(baseFine * (0.50 + _rng.NextDouble() * 0.20));
                    break;

                // Pay-to-dismiss / traffic-school under deferred judgment — DMV
                // dismisses on completion of an approved driver safety program.
                // Represented as a community-service obligation instead.
                case "Deferred judgment / traffic school":
                    c.Status = "Dismissed";
                    c.Fine = 0;
                    // This fixed 8 hours is the only community-service value the citation table
                    // sets. Other outcomes leave the existing value untouched.
                    c.CommunityServiceHours = 8; // completing the driver safety / traffic-school program
                    break;

                case "Guilty / responsible as charged":
                    c.Status = "Paid";
                    // full fine
                    break;

                case "Trial win":
                    c.Status = "Dismissed";
                    c.Fine = 0;
                    break;

                // Guilty after contesting — heavier fine (contest penalty) but
                // still a standard paid citation.
                case "Trial loss after contesting":
                    c.Status = "Paid";
                    // A flat 200 is added to the original fine, so a 150 ticket becomes 350.
                    c.Fine = baseFine + 200;
                    break;

                // Failure-to-appear / default — lapsed payment. Represents a
                // missed citation payment period / default penalty.
                case "Failure-to-appear / default penalties":
                    c.Status = "Overdue";
                    // The default penalty is 1.5× the original fine, so 200 becomes 300. The
                    // status becomes "Overdue", which is not "Pending", so the citation is still
                    // terminal.
                    c.Fine = (int)Math.Round(baseFine * 1.5);
                    break;
            }
        }

        // ── Arrest: Initial Court resolution ────────────────────────────────
        private static void ResolveArrestInitial(FiledCase c)
        {
            var pick = WeightedPick(BiasForLinkedReports(ArrestInitialOutcomes, c,
                convictionFavorable: ArrestConvictionFavorable,
                dismissalFavorable: ArrestDismissalFavorable));
            c.CourtRuling = pick;

            // Severity-based sentence range default. Only used if the pick lands
            // on a verdict that produces a sentence (convict / plea-with-realistic-shift).
            var (baseJailMin, baseJailMax, baseFineMin, baseFineMax) = SentenceBaseline(c.Severity);

            switch (pick)
            {
                // Dismissals — case closes at initial
                case "Released, no charges filed":
                case "Case dismissed later":
                case "Trial win / not guilty":
                    c.Outcome = "Dismissed";
                    break;

                // Continues — officer/witness will be needed at trial; trial date pending
                case "Released on bond / personal recognizance":
                case "Charges filed, case continues":
                    c.Outcome = "Pending Trial";
                    // Random.Next(500, 5001) gives a bond of 500–5000 inclusive. It is stored in
                    // Fine and later stacked by the trial phase.
                    c.Fine = _rng.Next(500, 5001); // pre-trial bond post
                    // ResolutionDueAt is moved forward here, so the case is no longer due until
                    // the trial time.
                    ScheduleTrial(c);             // trial in 30–45 min
                    break;

                // Treatment / deferred prosecution — community service in lieu of jail/fine
                case "Diversion / deferred prosecution":
                    c.Outcome = "Diverted";
                    c.CommunityServiceHours = _rng.Next(40, 81);
                    // Diversion sets 40–80 community-service hours and 6 months of probation, and
                    // leaves Fine and JailDays untouched.
                    c.ProbationMonths = 6;
                    break;

                // Pled down — partial sentence around baseline minimum
                case "Plea deal":
                    c.Outcome = "Pled Down";
                    // Plea jail ranges from a quarter of the minimum to half of the maximum. A
                    // felony gives Next(22, 183), so 22–182 days. An infraction gives Next(1, 2),
                    // which is always exactly 1 day, despite its zero-jail baseline.
                    c.JailDays = _rng.Next(Math.Max(1, baseJailMin / 4), Math.Max(2, baseJailMax / 2 + 1));
                    // The plea fine is 60% of a baseline draw. A felony draw of 1000–5000 becomes
                    // 600–3000.
                    c.Fine = (int)Math.Round(_rng.Next(baseFineMin, baseFineMax + 1) * 0.6);
                    c.ProbationMonths = _rng.Next(6, 13);
                    break;

                // Convict / Sentence — full severity-significant sentence
                case "Trial loss / guilty":
                case "Sentencing after plea or conviction":
                    c.Outcome = "Convicted";
                    // The upper bound is +1 because Random.Next excludes it, making the baseline
                    // maximum reachable.
                    c.JailDays = _rng.Next(baseJailMin, baseJailMax + 1);
                    c.Fine = _rng.Next(baseFineMin, baseFineMax + 1);
                    c.ProbationMonths = _rng.Next(12, 25);
                    break;
            }

            // An infraction conviction draws Next(0, 1), which is 0, so it is stored as no jail
            // rather than zero days.
            if (c.JailDays.HasValue && c.JailDays.Value <= 0) c.JailDays = null;
        }

        // ── Arrest: Trial Court resolution ──────────────────────────────────
        private static void ResolveArrestTrial(FiledCase c)
        {
            var pick = WeightedPick(BiasForLinkedReports(ArrestTrialOutcomes, c,
                convictionFavorable: ArrestConvictionFavorable,
                dismissalFavorable: ArrestDismissalFavorable));
            c.CourtRuling = pick;

            var (baseJailMin, baseJailMax, baseFineMin, baseFineMax) = SentenceBaseline(c.Severity);
            // The bond fine from the initial phase carries over. Pleas and convictions stack their
            // new fine on top of it, diversion keeps it as is, and dismissals clear it.
            int preFine = c.Fine; // pre-trial bond fine

            switch (pick)
            {
                case "Case dismissed at trial":
                case "Trial win / not guilty":
                    c.Outcome = "Dismissed";
                    c.Fine = 0;
                    break;

                case "Diversion / deferred prosecution":
                    c.Outcome = "Diverted";
                    c.CommunityServiceHours = _rng.Next(40, 81);
                    c.ProbationMonths = 6;
                    c.Fine = preFine;
                    break;

                case "Plea deal":
                    c.Outcome = "Pled Down";
                    c.JailDays = _rng.Next(Math.Max(1, baseJailMin / 4), Math.Max(2, baseJailMax / 2 + 1));
                    // Example: a 2000 bond plus a misdemeanor draw of 500 × 0.6 = 300 gives a
                    // total of 2300.
                    c.Fine = preFine + (int)Math.Round(_rng.Next(baseFineMin, baseFineMax + 1) * 0.6);
                    c.ProbationMonths = _rng.Next(6, 13);
                    break;

                // Trial loss / sentencing-only — full severity-significant sentence stacked over the bond fine
                case "Trial loss / guilty":
                case "Sentencing after plea or conviction":
                    c.Outcome = "Convicted";
                    c.JailDays = _rng.Next(baseJailMin, baseJailMax + 1);
                    c.Fine = preFine + _rng.Next(baseFineMin, baseFineMax + 1);
                    c.ProbationMonths = _rng.Next(12, 25);
                    break;
            }

            if (c.JailDays.HasValue && c.JailDays.Value <= 0) c.JailDays = null;
        }

        // ── Severity-baseline sentence ranges ───────────────────────────────
        // Returns (jailMin, jailMax, fineMin, fineMax) appropriate to the arrest
        // severity. Felony outcomes scale up the days and fines; infractions
        // produce a modest fine only and zero jail.
        private static (int jailMin, int jailMax, int fineMin, int fineMax) SentenceBaseline(string severity)
        {
            switch (severity)
            {
                case "felony":     return (90, 365, 1000, 5000);
                case "misdemeanor": return (30, 180, 200, 1000);
                // The infraction jail range of 0–0 makes a conviction draw 0 days, which is later
                // cleared to null.
                case "infraction": return (0,  0,   100, 300);
                // An unknown or null severity uses the misdemeanor ranges.
                default:           return (30, 180, 200, 1000);
            }
        }

        // ── Report-linked weighting ─────────────────────────────────────────
        // Counts the support linked back to this case:
        //   * Reports tagged to the case whose status is Reviewed or
        //     Pending Review.
        //   * Evidence items in the case file with SupportedCharges populated.
        //
        // The combined count scales a bias on otherwise neutral outcomes — the
        // more the arrest is corroborated, the more the dice land on the
        // charge sticking.
        private static int CountSupportingReports(FiledCase c)
        {
            try
            {
                int reportCount = ReportStore.ForCase(c.Id)
                    .Count(r => r.Status == "Reviewed" || r.Status == "Pending Review");

                int evidenceCharges = 0;
                if (c.Evidence != null)
                {
                    foreach (var e in c.Evidence)
                    {
                        if (e.SupportedCharges != null && e.SupportedCharges.Count > 0)
                            evidenceCharges++;
                    }
                }

                // Each evidence item counts once however many charges it supports, and is added to
                // the report count on the same scale.
                return reportCount + evidenceCharges;
            }
            catch (Exception ex)
            {
                Log.Warn("CountSupportingReports failed for case " + c?.Id + ": " + ex.Message);
                // A failed count is treated as zero support, which leaves the outcome odds
                // unbiased.
                return 0;
            }
        }

        private static (string, int)[] BiasForLinkedReports((string Outcome, int Weight)[] baseTable, FiledCase c,
            HashSet<string> convictionFavorable, HashSet<string> dismissalFavorable)
        {
            int count = CountSupportingReports(c);
            // With no support the shared static table itself is returned rather than a copy, so
            // callers must not write into the result.
            if (count == 0) return baseTable;

            // The cap is reached at four supports (4 × 0.18 = 0.72, cut to 0.65), so more links
            // stop changing the odds. With one support, conviction-favorable weights are
            // multiplied by 1.18 and dismissal-favorable weights by 0.82.
            double bias = Math.Min(BiasCap, count * BiasPerReport);
            double convictionMul = 1.0 + bias;
            double dismissalMul = 1.0 - bias;

            var biased = new (string, int)[baseTable.Length];
            for (int i = 0; i < baseTable.Length; i++)
            {
                var (outcome, weight) = baseTable[i];
                double w = weight;
                // Outcomes in neither set keep their base weight. Conviction-favorable is checked
                // first, so an outcome listed in both sets is treated as conviction-favorable.
                if (convictionFavorable.Contains(outcome)) w = weight * convictionMul;
                else if (dismissalFavorable.Contains(outcome)) w = weight * dismissalMul;
                // Every biased weight is floored at 1, so a dismissal-favorable outcome stays
                // reachable even at the cap. For example, "Trial win" 3 × 0.35 = 1.05 rounds to 1,
                // and "Dismissal" 12 × 0.35 = 4.2 rounds to 4. Math.Round uses banker's rounding,
                // so "Guilty" 30 × 1.65 = 49.5 becomes 50.
                biased[i] = (outcome, (int)Math.Max(1, Math.Round(w)));
            }
            return biased;
        }

        // ── Shared weighted-pick (no flat RNG) ──────────────────────────────
        private static string WeightedPick((string Outcome, int Weight)[] options)
        {
            int total = options.Sum(o => o.Weight);
            // The upper bound of Random.Next is exclusive, so the roll runs from 0 to total−1.
            // With the unbiased citation table the total is 100, and rolls 0–11 pick "Dismissal".
            int roll = _rng.Next(0, total);
            int cum = 0;
            foreach (var (outcome, weight) in options)
            {
                cum += weight;
                if (roll < cum) return outcome;
            }
            // Weights here are always at least 1, so the loop returns before this line whenever
            // the table is non-empty.
            return options[options.Length - 1].Outcome;
        }
    }
}
