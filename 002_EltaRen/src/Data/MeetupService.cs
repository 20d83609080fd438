using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EltaRen.Core;
using EltaRen.Reports;
using Rage;

namespace EltaRen.Data
{
    /// <summary>
    /// In-person meetup requests sent from the phone: the ped decides at once (a wanted ped
    /// mostly declines), the meetup is stored as Pending or Declined, and the ped's answer
    /// arrives by text after a typing delay, worded by the AI or a fixed line without a key.
    /// </summary>
    internal static class MeetupService
    {
        private static readonly Random _rng = new Random();

        private static readonly (string Id, string Label, float X, float Y, float Z)[] Landmarks =
        {
            ("legion-square", "Legion Square", 195f, -934f, 30f),
            ("pillbox-hospital", "Pillbox Hill Medical Center", 298f, -584f, 43f),
            ("del-perro-pier", "Del Perro Pier", -1640f, -1010f, 13f),
            ("davis-ltd", "the Davis LTD gas station", -48f, -1757f, 29f),
            ("vinewood-blvd", "Vinewood Boulevard", 300f, 180f, 104f),
            ("lsia-terminal", "the LSIA terminal", -1037f, -2737f, 20f),
            ("sandy-shores-ltd", "the Sandy Shores gas station", 1961f, 3740f, 32f),
            ("paleto-bay-so", "the Paleto Bay sheriff's office", -448f, 6012f, 31f),
        };

        /// <summary>Texts the ped behind <paramref name="rawPhone"/> a meetup request; null for a reserved or unknown number.</summary>
        public static PhoneMessage OnOfficerRequest(string officerName, string rawPhone, string reason)
        {
            if (string.IsNullOrWhiteSpace(officerName)) officerName = "Unknown Officer";
            string phone = PhonePool.Normalize(rawPhone);
            if (phone == null || PhonePool.IsReserved(phone)) return null;
            var entry = PhoneRegistry.LookupByPhone(phone);
            if (entry == null) return null;

            string label = entry.FullName ?? PhonePool.Display(phone);
            string body = "Can we meet in person? I need to talk to you" + (string.IsNullOrWhiteSpace(reason) ? "." : " about: " + reason.Trim());
            var saved = PhoneThreadStore.Append(officerName, phone, "ped", label, entry.IdentityKey,
                new PhoneMessage { From = "officer", Body = body, SentAt = DateTime.Now, Status = "Sent", IsRead = true });

            var rec = RecordsStore.GetRecent().FirstOrDefault(r => string.Equals(r.IdentityKey, entry.IdentityKey, StringComparison.OrdinalIgnoreCase));
            bool agrees;
            int minutes, delayMs;
            lock (_rng)
            {
                agrees = _rng.Next(100) < (rec != null && rec.Wanted ? 25 : 80);
                minutes = 15 + 5 * _rng.Next(7);
                delayMs = _rng.Next(3, 13) * 1000;
            }
            var lm = PickLandmark();
            // A new request replaces any meetup still open with this ped.
            foreach (var old in MeetupStore.AllActive().Where(x => string.Equals(x.PedIdentityKey, entry.IdentityKey, StringComparison.OrdinalIgnoreCase)))
                MeetupStore.SetStatus(old.Id, "Cancelled");
            var meetup = MeetupStore.Add(new ScheduledMeetup
            {
                OfficerName = officerName, PedIdentityKey = entry.IdentityKey, PedFullName = entry.FullName, Phone = phone,
                LandmarkId = lm.Id, LandmarkLabel = lm.Label, LocationX = lm.X, LocationY = lm.Y, LocationZ = lm.Z,
                Reason = reason, Status = agrees ? "Pending" : "Declined", RequestedAt = DateTime.Now, ScheduledFor = DateTime.Now.AddMinutes(minutes),
            });
            Log.Info($"MeetupService: {entry.FullName} {(agrees ? "agreed to meet at " + lm.Label : "declined the meetup")}.");

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs).ConfigureAwait(false);
                    string reply = TryGenerateReply(officerName, entry.FullName, rec, meetup, agrees, body) ?? (agrees
                        ? $"Ok. I can be at {lm.Label} around {meetup.ScheduledFor:h:mm tt}."
                        : "I can't make it, sorry. Can we just handle this over the phone?");
                    PhoneThreadStore.Append(officerName, phone, "ped", label, entry.IdentityKey,
                        new PhoneMessage { From = "ped", Body = reply, SentAt = DateTime.Now, Status = "Delivered", IsRead = false });
                }
                catch (Exception ex) { Log.Error("MeetupService: reply failed.", ex); }
            });
            return saved;
        }

        /// <summary>The closest landmark at least 400 m from the player; a random one when the player can't be read.</summary>
        private static (string Id, string Label, float X, float Y, float Z) PickLandmark()
        {
            try
            {
                var pos = Game.LocalPlayer.Character.Position;
                var far = Landmarks.Where(l => pos.DistanceTo(new Vector3(l.X, l.Y, l.Z)) >= 400f).ToList();
                if (far.Count > 0) return far.OrderBy(l => pos.DistanceTo(new Vector3(l.X, l.Y, l.Z))).First();
            }
            catch (Exception ex) { Log.Info("MeetupService: player position unavailable — " + ex.Message); }
            lock (_rng) return Landmarks[_rng.Next(Landmarks.Length)];
        }

        private static string TryGenerateReply(string officer, string name, PedRecord rec, ScheduledMeetup m, bool agrees, string officerText)
        {
            if (!Secrets.IsConfigured) return null;
            string system = $"You are {name}, a civilian. A police officer ({officer}) texted your phone asking to meet in person"
                + (string.IsNullOrWhiteSpace(m.Reason) ? "." : $" about: {m.Reason}.")
                + (rec != null && rec.Wanted ? " You have an active warrant and are wary of police." : "")
                + (agrees
                    ? $" You AGREE to meet at {m.LandmarkLabel} around {m.ScheduledFor:h:mm tt}; say so."
                    : " You DECLINE to meet; make a believable excuse or ask to handle it by phone.")
                + " Text-message style, 1-2 short sentences, no sign-off. Reply with the message text only.";
            try
            {
                var raw = OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, new List<OpenAiClient.Message>
                {
                    new OpenAiClient.Message { role = "system", content = system },
                    new OpenAiClient.Message { role = "user", content = "OFFICER: " + officerText + "\nReply now as YOU." },
                }, jsonMode: false, temperature: 0.7);
                var reply = raw?.Trim().Trim('"').Trim();
                return string.IsNullOrEmpty(reply) ? null : reply;
            }
            catch (Exception ex)
            {
                Log.Warn("MeetupService: OpenAi call failed — " + ex.Message);
                return null;
            }
        }
    }
}
