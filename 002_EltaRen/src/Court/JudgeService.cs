using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Inbox;

namespace EltaRen.Court
{
    /// <summary>
    /// Officer ↔ judge messages. The judge answers in the thread a few seconds later (AI, or a
    /// clerk's canned line without one); a warrant the AI judge signs is mailed to the inbox.
    /// </summary>
    internal static class JudgeService
    {
        private static readonly ChatReplyQueue _queue = new ChatReplyQueue("EltaRen.JudgeService");

        private static readonly string[] Fallback =
        {
            "The court has received your message. Submit a sworn affidavit with specific facts and it will be reviewed.",
            "Noted, officer. Put the probable cause in writing; I don't sign on a summary.",
            "Received. The clerk will place this on the docket.",
            "Understood. Bring me specifics: who, where, and what you expect to find.",
        };

        public static void Start() => _queue.Start();

        public static void Stop() => _queue.Stop();

        public static ChatMessage OnOfficerMessage(string officer, string personaId, string body)
        {
            var j = JudgePool.ById(personaId) ?? throw new InvalidOperationException("Unknown judge " + personaId + ".");
            var sb = new StringBuilder();
            sb.AppendLine("You are " + j.HonorificTitle + " (" + j.FullName + ") of the Los Santos County Superior Court, "
                + (j.Shift == JudgeShift.Day ? "day docket" : "night docket") + (JudgeRoster.IsActive(j) ? ", on the bench now." : ", currently off the bench."));
            sb.AppendLine("Your temperament: " + j.Style);
            sb.AppendLine("A police officer, " + ChatService.PlainName(officer) + ", is messaging you, often to ask for an arrest or search warrant.");
            sb.AppendLine("Grant a warrant only when the officer states specific probable cause (who, what, where). Night service (22:00-07:00) needs a specific reason.");
            sb.AppendLine("When you grant one, fill \"warrant\" in the JSON; otherwise set it to null.");
            string system = ChatService.Finish(sb, ", \"warrant\": { \"type\": \"<Arrest or Search>\", \"subject\": \"<the person's full name>\", \"probableCause\": \"<who, what, where>\", "
                + "\"searchScope\": \"<places to search, or empty>\", \"nightServiceEndorsed\": <true or false> } or null");
            var sent = ChatService.PostOfficerMessage(officer, j.Id, body);
            _queue.Enqueue(ChatService.Delay(), () =>
            {
                var reply = ChatService.Reply(officer, j.Id, system, Fallback);
                if (reply != null && reply.TryGetValue("warrant", out var w) && w is Dictionary<string, object> wd)
                    IssueWarrant(j, wd);
            });
            return sent;
        }

        private static void IssueWarrant(JudgePersona j, Dictionary<string, object> w)
        {
            string type = ChatReplyQueue.Text(w, "type"), subject = ChatReplyQueue.Text(w, "subject");
            if (type == null || subject == null) return;
            type = type.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? "Search" : "Arrest";
            var ped = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.FullName, subject, StringComparison.OrdinalIgnoreCase));
            string cause = ChatReplyQueue.Text(w, "probableCause") ?? "";
            InboxStore.Add(new InboxItem
            {
                From = j.HonorificTitle, FromRank = "Judge", FromUnit = "Los Santos County Superior Court",
                Subject = type + " warrant signed — " + subject, Greeting = "Officer,",
                Take = "The " + type.ToLowerInvariant() + " warrant for " + subject + " is signed. Print it from this message and serve it.",
                PlainBody = cause, Signature = "— " + j.HonorificTitle,
                WarrantPayload = new WarrantPayload
                {
                    WarrantType = type, Subject = subject, ProbableCause = cause, SearchScope = ChatReplyQueue.Text(w, "searchScope"),
                    NightServiceEndorsed = w.TryGetValue("nightServiceEndorsed", out var n) && n is bool b && b,
                    IssuingJudge = j.HonorificTitle, PedId = ped?.IdentityKey,
                },
            });
            Log.Info("JudgeService: " + j.HonorificTitle + " signed a " + type + " warrant for " + subject + ".");
        }
    }
}
