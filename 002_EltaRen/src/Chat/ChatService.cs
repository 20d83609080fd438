using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EltaRen.Core;
using EltaRen.Motorpool;
using EltaRen.Reports;

namespace EltaRen.Chat
{
    /// <summary>
    /// Squad chat: stores the officer's message at once and, a few seconds later, the persona's
    /// reply — from the AI when a key is set, otherwise (or when the call fails) a canned line.
    /// </summary>
    internal static class ChatService
    {
        private const int ContextMessages = 8;
        private static readonly ChatReplyQueue _queue = new ChatReplyQueue("EltaRen.ChatService");
        private static readonly Random _rng = new Random();

        private static readonly string[] SupervisorFallback =
        {
            "Copy. Give me a few minutes and I'll get back to you.",
            "Got it. Handle what you can and keep me posted.",
            "Understood. Stay safe out there, I'll check in shortly.",
            "Noted. If it gets bigger than you, raise me on the radio.",
            "Roger. Write it up and I'll look at it when I'm back at my desk.",
        };

        private static readonly string[] OfficerFallback =
        {
            "10-4, tied up right now. I'll hit you back.",
            "Ha, copy that.",
            "Heard. On a stop, give me a minute.",
            "Sounds good. Coffee after shift?",
            "Roger, I'll swing by if I clear.",
        };

        public static void Start() => _queue.Start();

        public static void Stop() => _queue.Stop();

        /// <summary>Officer → a supervisor on the officer's chat roster.</summary>
        public static ChatMessage OnOfficerMessage(string officer, string personaId, string body)
        {
            var p = SupervisorPool.ById(personaId) ?? throw new InvalidOperationException("Unknown supervisor " + personaId + ".");
            var slot = ChatRoster.ForOfficer(officer).FirstOrDefault(s => s.PersonaId == personaId) ?? new ChatSupervisor { PersonaId = personaId };
            string specialty = slot.ResolvedSpecialty();
            var sb = new StringBuilder();
            sb.AppendLine("You are " + slot.ResolvedRank(p) + " " + slot.ResolvedFullName(p) + ", a " + specialty + " supervisor in a police department in Los Santos.");
            sb.AppendLine(ChatSpecialty.Brief(specialty));
            sb.AppendLine("WRITING VOICE (imitate it): " + slot.ResolvedStyle(p));
            sb.AppendLine("You are texting with " + PlainName(officer) + ", one of the officers you supervise. You are "
                + (ChatRoster.StatusOf(slot.Slot, DateTime.Now) == ChatSupervisorStatus.Active ? "on shift." : "off shift at home, so keep it short."));
            var sent = PostOfficerMessage(officer, personaId, body);
            _queue.Enqueue(Delay(), () => Reply(officer, personaId, Finish(sb), SupervisorFallback));
            return sent;
        }

        /// <summary>Officer → a squad-mate on the officer's DM roster.</summary>
        public static ChatMessage OnOfficerToOfficerMessage(string officer, string personaId, string body)
        {
            var p = OfficerPool.ById(personaId) ?? throw new InvalidOperationException("Unknown officer " + personaId + ".");
            var entry = ChatOfficerRoster.ForOfficer(officer).FirstOrDefault(e => string.Equals(e.PersonaId, p.Id, StringComparison.OrdinalIgnoreCase)) ?? new ChatOfficer { PersonaId = p.Id };
            string title = OfficerTitle.Effective();
            var sb = new StringBuilder();
            sb.AppendLine("You are " + title + " " + entry.ResolvedFullName(p) + " (" + entry.ResolvedUnitTag(p) + "), a police officer in Los Santos.");
            sb.AppendLine("WRITING VOICE (imitate it): " + p.Style);
            sb.AppendLine("You are texting with " + PlainName(officer) + ", a fellow officer on your squad. You are "
                + (ChatOfficerRoster.StatusOf(entry.Slot, DateTime.Now) == ChatSupervisorStatus.Active ? "on shift." : "off shift."));
            sb.AppendLine(MotorpoolOfficerContext.BuildPromptBlock(officer, OfficerTitle.Abbreviate(title) + " " + entry.ResolvedLastName(p)));
            var sent = PostOfficerMessage(officer, personaId, body);
            _queue.Enqueue(Delay(), () => Reply(officer, personaId, Finish(sb), OfficerFallback));
            return sent;
        }

        /// <summary>Stores the officer's side of a thread.</summary>
        internal static ChatMessage PostOfficerMessage(string officer, string personaId, string body)
        {
            return ChatThreadStore.Append(officer, personaId, new ChatMessage
            {
                From = "officer", Body = (body ?? "").Trim(), SentAt = DateTime.Now, Status = "Delivered", DeliveredAt = DateTime.Now, IsRead = true,
            });
        }

        /// <summary>Stores an unread persona message.</summary>
        internal static ChatMessage PostReply(string officer, string personaId, string body)
        {
            return ChatThreadStore.Append(officer, personaId, new ChatMessage
            {
                From = personaId, Body = body, SentAt = DateTime.Now, Status = "Delivered", DeliveredAt = DateTime.Now, IsRead = false,
            });
        }

        /// <summary>Asks the AI for the persona's answer to the thread and posts it (a fallback line when none); returns the AI reply.</summary>
        internal static Dictionary<string, object> Reply(string officer, string personaId, string system, string[] fallback)
        {
            var thread = ChatThreadStore.GetThread(officer, personaId);
            var sb = new StringBuilder();
            sb.AppendLine(thread.LastOrDefault(m => m.From == "officer")?.Body ?? "(no message)");
            sb.AppendLine("^ The officer's latest message. Reply to it. Conversation so far (oldest first):");
            foreach (var m in thread.Skip(Math.Max(0, thread.Count - ContextMessages)))
                sb.Append(m.From == "officer" ? "Officer: " : "You: ").AppendLine(m.Body);
            var reply = ChatReplyQueue.AskJson(system, sb.ToString(), 0.8);
            PostReply(officer, personaId, ChatReplyQueue.Text(reply, "body") ?? fallback[thread.Count / 2 % fallback.Length]);
            return reply;
        }

        /// <summary>Appends the shared reply rules and tone guidance to a persona prompt; <paramref name="fields"/> extends the JSON template.</summary>
        internal static string Finish(StringBuilder sb, string fields = "")
        {
            sb.AppendLine("Reply as a text message: 1-3 sentences, plain text, no emoji, never break character.");
            sb.AppendLine("Output ONLY this JSON object: { \"body\": \"<your reply>\"" + fields + " }");
            sb.AppendLine(AiToneGuidance.BuildPromptBlock());
            return sb.ToString();
        }

        /// <summary>The officer's name without the profile suffix of a roster key.</summary>
        internal static string PlainName(string officer)
        {
            int i = (officer ?? "").IndexOf(" #", StringComparison.Ordinal);
            return i > 0 ? officer.Substring(0, i) : (officer ?? "the officer");
        }

        internal static TimeSpan Delay() => TimeSpan.FromSeconds(_rng.Next(4, 11));
    }
}
