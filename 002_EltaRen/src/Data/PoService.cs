using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Data
{
    /// <summary>
    /// Texts with a supervisee's parole/probation officer: the officer's message is stored at once,
    /// and the PO's answer arrives after a short typing delay, written by the AI in the PO's voice
    /// or, without a key or on failure, a fixed line for the PO's personality.
    /// </summary>
    internal static class PoService
    {
        private const int ContextMessageCount = 20;
        private static readonly Random _rng = new Random();
        private static readonly HashSet<string> _inFlight = new HashSet<string>();
        // Keys that got a new officer text after the pending reply may have read the thread.
        private static readonly HashSet<string> _replyAgain = new HashSet<string>();

        /// <summary>Stores the officer's text to the ped's PO and schedules the reply; null when the ped has no PO.</summary>
        public static PoMessage OnOfficerMessage(string officerName, PedRecord ped, string body, string reason)
        {
            if (ped == null) return null;
            if (string.IsNullOrWhiteSpace(officerName)) officerName = "Unknown Officer";
            var po = ParoleOfficerPool.ForPed(ped.FullName, ped.OnParole, ped.OnProbation);
            if (po == null)
            {
                Log.Warn($"PoService.OnOfficerMessage: '{ped.FullName}' is not on supervision — ignoring.");
                return null;
            }
            var saved = PoThreadStore.Append(officerName, ped.IdentityKey, ped.FullName, po.Id, po.Name,
                new PoMessage { From = "officer", Body = body ?? "", SentAt = DateTime.Now, Status = "Sent", IsRead = true, Reason = reason });
            ScheduleReply(officerName, ped, po);
            return saved;
        }

        /// <summary>One pending reply per (officer, ped); texts sent during its delay are read by that reply, a later one gets one more reply.</summary>
        private static void ScheduleReply(string officer, PedRecord ped, ParoleOfficerRecord po)
        {
            string key = officer + "|" + ped.IdentityKey;
            lock (_inFlight) { if (!_inFlight.Add(key)) { _replyAgain.Add(key); return; } }
            int delayMs;
            lock (_rng) delayMs = _rng.Next(3, 13) * 1000;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs).ConfigureAwait(false);
                    lock (_inFlight) _replyAgain.Remove(key);
                    var recent = PoThreadStore.GetThread(officer, ped.IdentityKey)?.Messages ?? new List<PoMessage>();
                    recent = recent.Skip(Math.Max(0, recent.Count - ContextMessageCount)).ToList();
                    string reply = TryGenerateReply(officer, ped, po, recent);
                    if (string.IsNullOrWhiteSpace(reply))
                    {
                        reply = Fallback(po);
                        Log.Info($"PoService: stub reply from {po.Name} ({po.Personality}).");
                    }
                    PoThreadStore.Append(officer, ped.IdentityKey, ped.FullName, po.Id, po.Name,
                        new PoMessage { From = "po", Body = reply, SentAt = DateTime.Now, Status = "Delivered", IsRead = false });
                }
                catch (Exception ex) { Log.Error($"PoService: reply for '{ped.FullName}' failed.", ex); }
                finally
                {
                    bool again;
                    lock (_inFlight) { _inFlight.Remove(key); again = _replyAgain.Remove(key); }
                    if (again) ScheduleReply(officer, ped, po);
                }
            });
        }

        private static string TryGenerateReply(string officer, PedRecord ped, ParoleOfficerRecord po, List<PoMessage> recent)
        {
            if (!Secrets.IsConfigured) return null;
            var sb = new StringBuilder();
            sb.AppendLine($"You are {po.Name}, a {po.SupervisionType.ToLowerInvariant()} officer with the {po.Agency}, {po.Tenure} on the job, caseload {po.Caseload}.");
            sb.AppendLine($"Personality: {po.PersonalityDescription}");
            sb.AppendLine($"A police officer ({officer}) is texting you about your supervisee {ped.FullName} (DOB {ped.Birthday:yyyy-MM-dd}).");
            sb.AppendLine("YOUR FILE ON THEM:");
            var s = ped.Supervision;
            if (s != null)
            {
                sb.AppendLine($"  - {s.Type ?? po.SupervisionType} for {s.Offense}. {s.Reason}");
                if (s.Conditions != null && s.Conditions.Count > 0) sb.AppendLine("  - Conditions: " + string.Join("; ", s.Conditions));
            }
            else sb.AppendLine($"  - On {po.SupervisionType.ToLowerInvariant()}.");
            if (!string.IsNullOrWhiteSpace(ped.AddressArea)) sb.AppendLine($"  - Lives around {ped.AddressArea}.");
            sb.AppendLine($"  - Prior record: {ped.ArrestHistory?.Count ?? 0} arrest(s), {ped.CitationHistory?.Count ?? 0} citation(s).");
            if (ped.Wanted && ped.Warrant != null) sb.AppendLine($"  - Active warrant: {ped.Warrant.Charge}.");
            sb.AppendLine("HOW TO RESPOND: text-message style, 1-3 short sentences, in character. Use only facts from your file or");
            sb.AppendLine("the conversation. If a violation or arrest is reported, say what you will do about it (note it, file a");
            sb.AppendLine("violation report, ask for a hold). No sign-offs, no \"copy that\". Reply with the message text only.");
            string tone = AiToneGuidance.BuildPromptBlock();
            if (!string.IsNullOrEmpty(tone)) sb.AppendLine(tone);

            var convo = new StringBuilder("Conversation so far (oldest first):\n");
            foreach (var m in recent.Where(m => !string.IsNullOrWhiteSpace(m.Body)))
            {
                bool fromOfficer = m.From == "officer";
                if (fromOfficer && !string.IsNullOrWhiteSpace(m.Reason)) convo.AppendLine($"[OFFICER tagged reason: \"{m.Reason}\"]");
                convo.AppendLine((fromOfficer ? "OFFICER: " : "YOU: ") + m.Body);
            }
            convo.AppendLine("Reply now as YOU.");
            try
            {
                var raw = OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, new List<OpenAiClient.Message>
                {
                    new OpenAiClient.Message { role = "system", content = sb.ToString() },
                    new OpenAiClient.Message { role = "user", content = convo.ToString() },
                }, jsonMode: false, temperature: 0.7);
                return raw?.Trim().Trim('"').Trim();
            }
            catch (Exception ex)
            {
                Log.Warn($"PoService: OpenAi call failed for {po.Name}: {ex.Message}");
                return null;
            }
        }

        private static string Fallback(ParoleOfficerRecord po)
        {
            switch (po.Personality)
            {
                case "by-the-book": return "Received. Send me the report number and time of contact so I can document it in the file.";
                case "burned-out": return "Got it, thanks. I'll add it to the file.";
                case "supportive": return "Thanks for letting me know. How did they seem? I'll check in with them this week.";
                case "hardliner": return "Appreciate the heads-up. If there's a violation, tell me — I can put a hold on them.";
                default: return "Thanks for reaching out, officer. I'll make a note and follow up with them.";
            }
        }
    }
}
