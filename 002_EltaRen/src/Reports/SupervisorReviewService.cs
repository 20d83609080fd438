using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EltaRen.Activity;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Court;
using EltaRen.Data;
using EltaRen.Inbox;
using Rage;

namespace EltaRen.Reports
{
    /// <summary>
    /// Timed supervisor reviews of reports, arrests, CVE inspections and court outcomes. Each is due
    /// a few minutes after filing; once due, the assigned sergeant writes a review (AI, or a
    /// rule-based one without a key or when the call fails) that is stored on the record and mailed
    /// to the officer's inbox.
    /// </summary>
    internal static class SupervisorReviewService
    {
        private const int TickMs = 5000;
        private static readonly Random _rng = new Random();
        /// <summary>Review keys with a review running, so a tick never starts the same one twice.</summary>
        private static readonly HashSet<string> _inFlight = new HashSet<string>();
        private static volatile bool _running;
        private static volatile int _generation;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            int gen = ++_generation;
            GameFiber.StartNew(() =>
            {
                while (_running && gen == _generation)
                {
                    try { Tick(); }
                    catch (Exception ex) { Log.Error("SupervisorReviewService.Tick threw.", ex); }
                    GameFiber.Sleep(TickMs);
                }
            }, "EltaRen.SupervisorReviewService");
            Log.Info("SupervisorReviewService started.");
        }

        public static void Stop()
        {
            _running = false;
            Log.Info("SupervisorReviewService stopped.");
        }

        /// <summary>Puts a new report in "Pending Review", due in 3–8 minutes.</summary>
        public static void Schedule(Report r)
        {
            if (r == null) return;
            r.Status = "Pending Review";
            r.PhaseStartedAt = DateTime.Now;
            r.ReviewDueAt = DateTime.Now.AddMinutes(Minutes(3, 8));
        }

        /// <summary>The case-strength review of an arrest, due in 2–5 minutes (before court sits).</summary>
        public static void ScheduleArrestReview(FiledCase c)
        {
            if (c != null) c.ReviewDueAt = DateTime.Now.AddMinutes(Minutes(2, 5));
        }

        /// <summary>The supervisor's word on a resolved arrest, due in 1–3 minutes.</summary>
        public static void ScheduleOutcomeReview(FiledCase c)
        {
            if (c != null) c.OutcomeReviewDueAt = DateTime.Now.AddMinutes(Minutes(1, 3));
        }

        public static void ScheduleInspectionReview(CommercialInspection ins)
        {
            if (ins == null) return;
            CommercialInspectionStore.Update(ins.Id, x =>
            {
                x.ReviewStatus = "Pending Review";
                x.ReviewDueAt = DateTime.Now.AddMinutes(Minutes(3, 8));
            });
        }

        /// <summary>Reviews a pending report right away; false when it is unknown or already reviewed.</summary>
        public static bool ReviewNow(string reportId)
        {
            var r = ReportStore.ById(reportId);
            if (r == null || r.Status != "Pending Review") return false;
            r.ReviewDueAt = DateTime.Now;
            Dispatch("r:" + r.Id, () => ReviewReport(r));
            return true;
        }

        private static void Tick()
        {
            var now = DateTime.Now;
            // The serializer reloads saved local times as UTC; compare them as local times.
            foreach (var r in ReportStore.All()) r.ReviewDueAt = CourtCaseStore.Local(r.ReviewDueAt);
            foreach (var i in CommercialInspectionStore.History) i.ReviewDueAt = CourtCaseStore.Local(i.ReviewDueAt);

            foreach (var r in ReportStore.DueForReview(now)) Dispatch("r:" + r.Id, () => ReviewReport(r));
            foreach (var c in CourtCaseStore.All())
            {
                if (c.ReviewDueAt <= now) Dispatch("a:" + c.Id, () => ReviewArrest(c));
                if (c.OutcomeReviewDueAt <= now) Dispatch("o:" + c.Id, () => ReviewOutcome(c));
            }
            foreach (var i in CommercialInspectionStore.DueForReview(now)) Dispatch("i:" + i.Id, () => ReviewInspection(i.Id));
        }

        /// <summary>Runs a review off the fiber (the AI call blocks), once per key at a time.</summary>
        private static void Dispatch(string key, Action review)
        {
            lock (_inFlight) if (!_inFlight.Add(key)) return;
            Task.Run(() =>
            {
                try { review(); }
                catch (Exception ex) { Log.Error("SupervisorReviewService: review " + key + " threw.", ex); }
                finally { lock (_inFlight) _inFlight.Remove(key); }
            });
        }

        private static void ReviewReport(Report r)
        {
            if (r.Status != "Pending Review") return;
            var p = Persona(r.SupervisorId);
            string label = ReportTypes.Label(r.Type);
            int filled = r.Fields?.Count(f => !string.IsNullOrWhiteSpace(f.Value)) ?? 0;
            int links = (r.LinkedCitationIds?.Count ?? 0) + (r.LinkedArrestIds?.Count ?? 0) + (r.LinkedReportIds?.Count ?? 0);
            var facts = new StringBuilder();
            facts.AppendLine(label + " " + r.ReportNumber + ": " + (r.Title ?? "(untitled)") + ", filed " + r.FiledAt.ToString("yyyy-MM-dd HH:mm"));
            foreach (var s in r.LinkedSubjects ?? new List<LinkedSubject>()) facts.AppendLine("Subject: " + s.PedName + " (" + (s.Role ?? "Subject") + ")");
            foreach (var f in r.Fields ?? new Dictionary<string, string>()) facts.AppendLine("Field " + f.Key + ": " + f.Value);
            facts.AppendLine("Linked cases/reports: " + links);
            var checks = Checks(r.Narrative, r.OfficerSignature,
                ((r.LinkedSubjects?.Count ?? 0) > 0, "The people involved are linked to the report.", "No subject linked; link the people involved."),
                (filled >= 3, "Form fields are filled in.", "Fill in the form fields; the narrative can't carry everything."),
                (links > 0, "Tied back to the related cases.", null));
            var rv = Write(p, r.OfficerName, "a " + label, Facts(facts, r.Narrative), checks, "Read your " + label.ToLowerInvariant() + " " + r.ReportNumber + ".", out string err);
            r.Review = rv;
            r.Status = "Reviewed";
            r.ReviewedAt = DateTime.Now;
            r.LastError = err;
            ReportStore.NotifyChanged();
            Mail(p, "Report Review — " + r.ReportNumber + " (" + label + ")", rv, r.Id);
            ActivityLog.Log("case_resolved", "Report reviewed: " + label, "Reviewed by " + p.Title, r.LinkedPedId, r.LinkedPedName);
        }

        private static void ReviewArrest(FiledCase c)
        {
            var p = Persona(c.SupervisorId);
            var evidence = c.Evidence ?? new List<ArrestEvidence>();
            var unsupported = (c.AllCharges ?? new List<string>()).Distinct()
                .Where(ch => !evidence.Any(e => e.SupportedCharges != null && e.SupportedCharges.Contains(ch))).ToList();
            var facts = new StringBuilder();
            facts.AppendLine("Arrest " + c.ReportNumber + " of " + c.PedName + " (DOB " + c.PedDob + "), severity " + c.Severity);
            facts.AppendLine("Charges: " + string.Join("; ", c.AllCharges ?? new List<string> { c.PrimaryCharge }));
            foreach (var e in evidence)
                facts.AppendLine("Evidence: " + e.ItemName + " " + e.Quantity + " [" + e.Source + "] supports: " + string.Join(", ", e.SupportedCharges ?? new List<string>()));
            var checks = Checks(c.Narrative, c.OfficerSignature,
                (evidence.Count > 0, evidence.Count + " evidence item(s) logged with the arrest.", "No evidence logged with the arrest."),
                (unsupported.Count == 0, "Every charge has evidence behind it.", "Nothing in evidence supports: " + string.Join(", ", unsupported) + "."));
            var rv = Write(p, c.OfficerName, "an arrest before it goes to court (how strong is the case?)", Facts(facts, c.Narrative), checks,
                "Went through the arrest of " + c.PedName + " for " + c.PrimaryCharge + ".", out _);
            c.Review = rv;
            c.ReviewDueAt = null;
            CourtCaseStore.NotifyChanged();
            Mail(p, "Arrest Review — " + c.PedName + " (" + c.PrimaryCharge + ")", rv, c.Id);
        }

        private static void ReviewOutcome(FiledCase c)
        {
            var p = Persona(c.SupervisorId);
            bool held = c.Outcome == "Convicted" || c.Outcome == "Pled Down" || c.Outcome == "Diverted";
            string sentence = (c.JailDays > 0 ? ", " + c.JailDays + " days jail" : "") + (c.Fine > 0 ? ", $" + c.Fine + " fine" : "")
                + (c.ProbationMonths > 0 ? ", " + c.ProbationMonths + " months probation" : "");
            var facts = new StringBuilder();
            facts.AppendLine("Court outcome of the arrest of " + c.PedName + " for " + c.PrimaryCharge + ": " + c.Outcome + sentence + ".");
            facts.AppendLine("Ruling: " + c.CourtRuling + (c.PresidingJudgeName != null ? " (" + c.PresidingJudgeName + ")" : ""));
            foreach (var v in c.PerChargeVerdicts ?? new List<ChargeVerdict>()) facts.AppendLine("Count " + v.Charge + ": " + v.Verdict + " — " + v.Reasoning);
            if (!string.IsNullOrWhiteSpace(c.SentenceReasoning)) facts.AppendLine("Sentencing: " + c.SentenceReasoning);
            if (c.Review?.Take != null) facts.AppendLine("Your earlier case review: " + c.Review.Take);
            var checks = new List<(bool Ok, string Win, string Fix)>
            {
                (held, "The charges held up in court.", "The case didn't hold up; look at what the defense had to work with."),
                ((c.Evidence?.Count ?? 0) > 0, "The evidence you logged went in front of the court.", "No physical evidence went to court with this one."),
            };
            var rv = Write(p, c.OfficerName, "the court outcome of an arrest (what it says about the officer's case work)", facts.ToString(), checks,
                "Court came back " + c.Outcome + " on " + c.PrimaryCharge + sentence + ".", out _);
            c.OutcomeReviewDueAt = null;
            CourtCaseStore.NotifyChanged();
            Mail(p, "Case Outcome — " + c.PedName + ": " + c.Outcome, rv, c.Id);
        }

        private static void ReviewInspection(string id)
        {
            var ins = CommercialInspectionStore.ById(id);
            if (ins == null || ins.ReviewStatus != "Pending Review") return;
            var p = Persona(ins.SupervisorId);
            var f = ins.Final ?? new CommercialInspectionFinal();
            var items = ins.Items ?? new List<CommercialInspectionItem>();
            var facts = new StringBuilder();
            facts.AppendLine("CVE Level " + f.InspectionLevel + " inspection " + ins.ReportNumber + ": " + ins.Make + " " + ins.Model + ", plate " + ins.Plate + ", driver " + ins.DriverName);
            facts.AppendLine("Outcome: " + f.Outcome + "; items assessed " + items.Count(i => i.Checked) + "/" + items.Count);
            foreach (var i in items.Where(i => i.Checked && i.Outcome != "Pass")) facts.AppendLine("Item " + i.Label + ": " + i.Outcome + " " + i.Notes);
            foreach (var v in f.Violations ?? new List<string>()) facts.AppendLine("Violation: " + v);
            var checks = Checks(f.Narrative, f.OfficerSignature,
                (items.All(i => i.Checked), "Every inspection item was assessed.", "Some inspection items were never assessed."),
                (f.Outcome == "Pass" || (f.Violations?.Count ?? 0) > 0, "The violations back up the outcome.", "The outcome isn't backed by any listed violation."));
            var rv = Write(p, ins.OfficerName, "a commercial vehicle inspection", Facts(facts, f.Narrative), checks,
                "Looked over your inspection of the " + ins.Make + " " + ins.Model + " (" + ins.Plate + ").", out string err);
            var now = DateTime.Now;
            CommercialInspectionStore.Update(id, x =>
            {
                x.Review = rv;
                x.ReviewStatus = "Reviewed";
                x.ReviewedAt = x.LastReviewAttemptAt = now;
                x.ReviewAttempts++;
                x.LastReviewError = err;
            });
            Mail(p, "CVE Inspection Review — " + (ins.ReportNumber ?? ins.Plate), rv, ins.Id);
        }

        /// <summary>The narrative and signature checks every kind shares, then the kind's own.</summary>
        private static List<(bool Ok, string Win, string Fix)> Checks(string narrative, string signature, params (bool, string, string)[] own)
        {
            int len = narrative?.Trim().Length ?? 0;
            var list = new List<(bool Ok, string Win, string Fix)>
            {
                (len >= 80, len >= 200 ? "The narrative is detailed enough to stand on its own." : null, "The narrative is thin; cover who, what, when, where and why."),
            };
            list.AddRange(own.Select(o => (o.Item1, o.Item2, o.Item3)));
            list.Add((!string.IsNullOrWhiteSpace(signature), null, "Sign your paperwork."));
            return list;
        }

        private static string Facts(StringBuilder sb, string narrative)
        {
            return sb.AppendLine("Narrative:").AppendLine(string.IsNullOrWhiteSpace(narrative) ? "(none)" : narrative).ToString();
        }

        /// <summary>The sergeant's review: the AI's when it gives a usable one, otherwise built from the checks.</summary>
        private static SupervisorReview Write(SupervisorPersona p, string officer, string what, string facts, List<(bool Ok, string Win, string Fix)> checks, string opening, out string error)
        {
            error = null;
            string signature = "— " + p.Rank + " " + p.FullName;
            if (Secrets.IsConfigured)
            {
                var sb = new StringBuilder();
                sb.AppendLine("You are " + p.Rank + " " + p.FullName + ", a police supervisor reviewing " + what + " by " + ChatService.PlainName(officer) + ".");
                sb.AppendLine("YOUR VOICE (imitate it): " + p.Style);
                sb.AppendLine("Judge only the facts given; invent nothing. Output ONLY this JSON object:");
                sb.AppendLine("{ \"greeting\": \"<greeting>\", \"wins\": [\"<what was done well>\"], \"improvements\": [\"<what to fix>\"], \"take\": \"<your take, 2-4 sentences>\", \"banter\": \"<a short personal line, or null>\", \"signature\": \"<your sign-off>\" }");
                sb.AppendLine(AiToneGuidance.BuildPromptBlock());
                var d = ChatReplyQueue.AskJson(sb.ToString(), facts, 0.7);
                string take = ChatReplyQueue.Text(d, "take");
                if (take != null)
                {
                    return new SupervisorReview
                    {
                        Greeting = ChatReplyQueue.Text(d, "greeting") ?? "", Wins = Strings(d, "wins"), Improvements = Strings(d, "improvements"),
                        Take = take, Banter = ChatReplyQueue.Text(d, "banter"), Signature = ChatReplyQueue.Text(d, "signature") ?? signature,
                    };
                }
                error = "The AI review failed or was unusable; a standard review was written instead.";
            }
            var fixes = checks.Where(c => !c.Ok && c.Fix != null).Select(c => c.Fix).ToList();
            return new SupervisorReview
            {
                Greeting = ChatService.PlainName(officer) + ",",
                Wins = checks.Where(c => c.Ok && c.Win != null).Select(c => c.Win).ToList(),
                Improvements = fixes,
                Take = opening + (fixes.Count == 0 ? " Solid work." : fixes.Count == 1 ? " One thing to tighten up." : " A few things to tighten up before the next one."),
                Signature = signature,
            };
        }

        private static List<string> Strings(Dictionary<string, object> d, string key)
        {
            return d.TryGetValue(key, out var v) && v is IEnumerable e && !(v is string)
                ? e.Cast<object>().Where(x => x != null).Select(x => x.ToString()).ToList()
                : new List<string>();
        }

        private static void Mail(SupervisorPersona p, string subject, SupervisorReview rv, string relatedId)
        {
            InboxStore.Add(new InboxItem
            {
                ReceivedAt = DateTime.Now, From = p.FullName, FromRank = p.Rank, FromUnit = "Patrol Division — Supervision",
                Subject = subject, Greeting = rv.Greeting, Wins = rv.Wins, Improvements = rv.Improvements,
                Take = rv.Take, Banter = rv.Banter, Signature = rv.Signature, RelatedReportId = relatedId,
            });
        }

        private static SupervisorPersona Persona(string id) => SupervisorPool.ById(id) ?? SupervisorPool.All[0];

        private static int Minutes(int min, int max)
        {
            lock (_rng) return _rng.Next(min, max + 1);
        }
    }
}
