/*
 * Turns an officer's message to a vehicle's registered owner into a stored thread entry plus one
 * delayed, generated owner reply. OnOfficerMessage resolves the owner persona and the normalized
 * plate, appends the officer message through OwnerThreadStore, then hands off to ScheduleReply,
 * which waits a random 3 to 12 seconds on a worker task before GenerateAndAppendReply runs. That
 * step reads the last twenty thread messages, builds a system prompt from persona, vehicle
 * descriptor and optional commercial framing plus a user prompt from the transcript, sends both to
 * OpenAiClient and pulls the body text out with ParseReply, or falls back to a canned line per
 * archetype. The _inFlight and _replyAgain sets, shared under one lock, allow one pending reply
 * per officer and plate and queue one follow-up when messages arrive during generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EltaRen.Core;

namespace EltaRen.Data {
    /// <summary>
    /// Static service for the vehicle-owner text-back loop. When the officer messages
    /// the owner of a vehicle, the message is appended to the conversation thread and
    /// an owner reply is generated in the background by the configured LLM, in the
    /// voice of the owner's per-plate persona.
    ///
    /// Conversation history is per (officer, plate) thread stored in
    /// <see cref="OwnerThreadStore"/>. The reply text shape is a small JSON
    /// `{ "body": "…" }` from the LLM. Every reply is just one message.
    /// </summary>
    internal static class VehicleOwnerService {
        /// <summary>
        /// Picks the typing delay in ScheduleReply; shared by every scheduled reply task.
        /// </summary>
        static readonly Random _rng = new Random();
        /// <summary>
        /// Keys of the form "officerName|PLATE" whose reply task is between scheduling and its
        /// finally block; membership is what blocks a second concurrent reply for the same thread.
        /// </summary>
        static readonly HashSet<string> _inFlight = new HashSet<string>();
        /// <summary>
        /// Holds in-flight keys that received a new officer message the pending reply may not
        /// have read; one more reply is scheduled when that reply finishes.
        /// </summary>
        static readonly HashSet<string> _replyAgain = new HashSet<string>();
        /// <summary>
        /// Guards both _inFlight and _replyAgain, so the check-and-add in ScheduleReply and the
        /// remove-and-test in its finally block each happen as one step.
        /// </summary>
        static readonly object _inFlightLock = new object();

        // Typing-delay window (whole seconds, inclusive) before the owner's reply arrives.
        const int ActiveTypingMinSeconds = 3;
        const int ActiveTypingMaxSeconds = 12;

        // Number of recent messages we feed back to the LLM as context per generation.
        const int ContextMessageCount = 20;

        /// <summary>
        /// Indexed by the hash in CommercialPersonaFor, so reordering, adding or removing entries
        /// changes which business an already-seen owner name maps to.
        /// </summary>
        static readonly string[] CommercialOccupations = new[] {
            "small-fleet owner-operator, runs three trucks out of a yard near the docks",
            "owns a regional delivery business — five drivers, contracts with local warehouses",
            "owner-operator, mostly drives the truck themselves but hires day-cab drivers when stacked",
            "started as a driver, now owns the company — has a dispatcher who handles driver scheduling",
            "second-generation family trucking operation, has a couple of cousins on the payroll",
            "runs a moving company, the box truck is their main rig, has 2-3 employees",
            "owns a landscaping / hauling outfit, the truck sees crew rotation depending on the season",
            "long-haul owner-operator, occasionally leases the truck out when they're between contracts",
        };

        /// <summary>
        /// Six entries, picked by a different slice of the same hash as the occupation; reordering
        /// them has the same effect on existing owners.
        /// </summary>
        static readonly string[] CommercialRelationships = new[] {
            "have a small fleet — employees and contract drivers run it day-to-day, you're not always behind the wheel",
            "you drive it most days but also have one or two regulars who take it out when you're busy",
            "lease it out to vetted contract drivers when you don't have personal loads — dispatcher handles assignments",
            "family business — your spouse / sibling / kid drives it on certain days, you cover the rest",
            "runs as part of your business; whoever's on the schedule that day takes it out",
            "the truck rotates between you and two other drivers you employ; you trust them with it",
        };

        public static void Start() {
        }

        public static void Stop() {
        }

        /// <summary>
        /// Entry point for an "officer messaged this owner" event. Appends the officer
        /// message to the thread, then schedules a background owner reply after a short
        /// random typing delay.
        /// Returns the message returned by the thread store append, or null if the
        /// vehicle/persona/plate couldn't be resolved.
        /// </summary>
        public static OwnerMessage OnOfficerMessage(string officerName, VehicleRecord vehicle, string body, string reason) {
            // A null vehicle returns before any thread write, so nothing is stored and no reply is
            // scheduled.
            if (vehicle == null) {
                Log.Warn("VehicleOwnerService.OnOfficerMessage called with null vehicle — ignoring.");
                return null;
            }

            // Blank officer names all collapse into one shared "Unknown Officer" thread and
            // in-flight key.
            if (string.IsNullOrWhiteSpace(officerName)) officerName = "Unknown Officer";

            // Persona is looked up by the raw owner name; without one there is no voice to reply
            // in, so the message is dropped rather than stored.
            var persona = VehicleOwnerPool.ForOwner(vehicle.OwnerName);
            if (persona == null) {
                Log.Warn($"VehicleOwnerService.OnOfficerMessage: no persona for owner '{vehicle.OwnerName}' (plate={vehicle.Plate}). Ignoring.");
                return null;
            }

            // Normalizing here makes the thread key and the in-flight key agree across callers,
            // e.g. " 12abc345 " becomes "12ABC345".
            var plate = (vehicle.Plate ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(plate)) {
                Log.Warn("VehicleOwnerService.OnOfficerMessage: vehicle has no plate — ignoring.");
                return null;
            }

            // Marked read because the officer wrote it; the Reason tag is later rendered by
            // BuildUserPrompt as a bracketed line before this message's text.
            var officerMsg = new OwnerMessage {
                From   = "officer",
                Body   = body ?? "",
                SentAt = DateTime.Now,
                Status = "Sent",
                IsRead = true,
                Reason = reason,       // tagged for prompt context
            };
            var ownerName = persona.FullName ?? "Owner";
            // Appended before scheduling, so the reply task's thread read after its delay includes
            // this message.
            var appended = OwnerThreadStore.Append(officerName, plate, vehicle.OwnerName ?? "", persona.Id, ownerName, officerMsg);

            // If a reply is already pending for this officer and plate, no extra one is queued while
            // it is still in its delay, since it reads the thread only afterwards; a message arriving
            // later gets one follow-up reply.
            ScheduleReply(officerName, vehicle, persona, plate);
            // Returned whether or not a new reply was queued; the owner's answer arrives later as
            // a separate append.
            return appended;
        }

        /// <summary>
        /// Runs on the caller's thread only up to Task.Run; everything after the delay happens on a
        /// thread-pool task, so the reply does not exist yet when this returns.
        /// </summary>
        static void ScheduleReply(string officerName, VehicleRecord vehicle, VehicleOwnerPersona persona, string plate) {
            // Dedup: rapid repeat contacts shouldn't stack pending replies — wait
            // for the in-flight one to finish.
            var lockKey = $"{officerName}|{plate}";
            lock (_inFlightLock) {
                // Key already busy: set the follow-up flag and leave. Because it is a set, ten
                // rapid messages still add up to at most one follow-up.
                if (_inFlight.Contains(lockKey)) { _replyAgain.Add(lockKey); return; }
                _inFlight.Add(lockKey);
            }

            Task.Run(async () => {
                try {
                    // Next's upper bound is exclusive, so the +1 makes 12 reachable: the wait is
                    // 3000 to 12000 ms in whole-second steps.
                    await Task.Delay(_rng.Next(ActiveTypingMinSeconds, ActiveTypingMaxSeconds + 1) * 1000).ConfigureAwait(false);
                    // Clears the follow-up flag just before the thread is read: anything that
                    // arrived during the delay is already in the thread, so only messages landing
                    // during generation set it again and earn another reply.
                    lock (_inFlightLock) _replyAgain.Remove(lockKey);
                    GenerateAndAppendReply(officerName, vehicle, persona, plate);
                } catch (Exception ex) {
                    // Failures from generation or the append also land here, since
                    // GenerateAndAppendReply runs inside this try; no owner message is appended in
                    // that case.
                    Log.Error($"VehicleOwnerService.ScheduleReply: typing-delay path threw for '{officerName}' → owner of {plate}.", ex);
                } finally {
                    bool again;
                    // Runs after success or failure, so a failed reply does not leave the key
                    // busy; removing it from _inFlight first lets the rescheduled call pass its
                    // own busy check.
                    lock (_inFlightLock) {
                        _inFlight.Remove(lockKey);
                        again = _replyAgain.Remove(lockKey);
                    }
                    // The follow-up starts a fresh task with the same vehicle and persona captured
                    // at the first schedule.
                    if (again) ScheduleReply(officerName, vehicle, persona, plate);
                }
            });
        }

        static void GenerateAndAppendReply(string officerName, VehicleRecord vehicle, VehicleOwnerPersona persona, string plate) {
            // Null or empty covers every failure path: missing key, a thrown call, or a body that
            // parsed to nothing.
            var reply = TryGenerateReply(officerName, vehicle, persona, plate, out var error);
            if (string.IsNullOrEmpty(reply)) {
                reply = FallbackStub(persona);
                Log.Info($"VehicleOwnerService: stub fallback for owner of {plate} ({persona.Archetype}). err={error}");
            }

            var ownerName = persona.FullName ?? "Owner";
            // Delivered and unread, the reverse of the officer message, marking it as an incoming
            // message not yet seen.
            var msg = new OwnerMessage {
                From   = "owner",
                Body   = reply,
                SentAt = DateTime.Now,
                Status = "Delivered",
                IsRead = false,
            };
            // Uses the same owner name and persona id as the officer's append, so both land in the
            // thread for this officer and plate.
            OwnerThreadStore.Append(officerName, plate, vehicle.OwnerName ?? "", persona.Id, ownerName, msg);
        }

        static string TryGenerateReply(string officerName, VehicleRecord vehicle, VehicleOwnerPersona persona, string plate, out string error) {
            error = null;
            // No network call is attempted without credentials; the error string only feeds the
            // fallback log line.
            if (!Secrets.IsConfigured) {
                error = "OpenAI key not configured";
                return null;
            }

            var thread = OwnerThreadStore.GetThread(officerName, plate);
            // Keeps the newest ContextMessageCount messages in their original order: 27 stored
            // messages skip 7 and send 20, while 5 stored skip none. A missing thread or message
            // list yields an empty transcript.
            var recent = thread?.Messages?.Skip(Math.Max(0, thread.Messages.Count - ContextMessageCount)).ToList()
                      ?? new List<OwnerMessage>();

            var sysPrompt = BuildSystemPrompt(officerName, vehicle, persona);
            var userPrompt = BuildUserPrompt(recent);

            // One system message carries persona and rules; the whole history is flattened into a
            // single user message rather than alternating roles.
            var messages = new List<Reports.OpenAiClient.Message> {
                new Reports.OpenAiClient.Message { role = "system", content = sysPrompt },
                new Reports.OpenAiClient.Message { role = "user",   content = userPrompt },
            };

            try {
                // jsonMode asks for a JSON object; ParseReply still tolerates fences and plain
                // text in case the model answers otherwise.
                var raw = Reports.OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, messages, jsonMode: true, temperature: 0.7);
                // ParseReply may return null or empty, which the caller treats the same as a
                // failed call.
                return ParseReply(raw);
            } catch (Exception ex) {
                // Only the exception message is kept; it reaches the caller through error for its
                // fallback log line.
                error = ex.Message;
                Log.Warn($"VehicleOwnerService.TryGenerateReply: OpenAi call failed for owner of {plate}: {ex.Message}");
                return null;
            }
        }

        static string FallbackStub(VehicleOwnerPersona persona) {
            // Archetype matching ignores case; a null persona, null archetype or unlisted value
            // all get the generic default line.
            switch ((persona?.Archetype ?? "").ToLowerInvariant()) {
                case "cooperative":  return "Yeah officer, what's this about? Happy to help.";
                case "defensive":    return "Am I a suspect in something? I'd rather talk through my lawyer.";
                case "busy":         return "I'm at work — can we make this quick?";
                case "confused":     return "I'm sorry, who is this? My car? What about it?";
                case "evasive":      return "I don't really know what you're talking about.";
                case "worried":      return "Oh god, is someone hurt? What happened?";
                case "hostile":      return "Am I being recorded? I'd like a lawyer. I don't have to answer anything.";
                default:             return "Yeah? What's this about, officer?";
            }
        }

        static string BuildSystemPrompt(string officerName, VehicleRecord v, VehicleOwnerPersona p) {
            var sb = new StringBuilder();

            // Pull a useful descriptor off the vehicle. Color + Make + Model reads most naturally
            // ("gray Dodge Charger") but we degrade gracefully if any field is missing or junk.
            bool isCommercial;
            // The out flag decides both the occupation override below and the extra commercial
            // block later in the prompt.
            var vehicleDescriptor = BuildVehicleDescriptor(v, out isCommercial);

            // Occupation / relationship — persona defaults unless the vehicle is commercial, in
            // which case the owner is framed as running a business that uses the vehicle.
            var occupation     = p.OccupationHint;
            var relationship   = p.VehicleRelationship;
            if (isCommercial) {
                // Hashes the persona's full name, not the vehicle's owner name, so the business
                // framing follows the persona.
                var (bizOcc, bizRel) = CommercialPersonaFor(p.FullName);
                occupation   = bizOcc;
                relationship = bizRel;
            }

            // Uses the raw v.Plate here, not the normalized plate the thread is keyed on.
            sb.AppendLine($"You are {p.FullName}, the registered owner of a {vehicleDescriptor} with plate {v.Plate}.");
            sb.AppendLine($"  Archetype: {p.ArchetypeDescription}");
            sb.AppendLine($"  Background hint: {occupation}.");
            sb.AppendLine($"  Your relationship to the vehicle: {relationship}.");

            // If the vehicle owner has a matching civilian record in RecordsStore with a cell
            // assigned via PhoneRegistry, surface it so the AI uses that number instead of
            // inventing one. No-op if there's no matching record.
            try {
                // Takes the first recent civilian record whose trimmed full name equals the
                // vehicle's owner name, ignoring case; the phone line is added only when that
                // record also has a registered number.
                var recsSnap = RecordsStore.GetRecent();
                var ownerRecord = recsSnap.FirstOrDefault(r =>
                    string.Equals((r.FullName ?? "").Trim(), (v.OwnerName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (ownerRecord != null) {
                    var phone = PhoneRegistry.LookupByIdentity(ownerRecord.IdentityKey);
                    if (!string.IsNullOrEmpty(phone)) {
                        var display = PhonePool.Display(phone);
                        sb.AppendLine($"  Your personal cell: {display} — this is YOUR number. If the officer asks how to reach you, this is what you'd give them (your archetype decides whether you actually share it or punt).");
                    }
                }
            } catch (Exception ex) {
                // Any failure in the record or phone lookup is logged and the prompt continues
                // without the phone line.
                Log.Info($"VehicleOwnerService: owner phone weave threw — {ex.Message}");
            }

            // Only for commercial classes; it sits between the identity lines and the general
            // response rules.
            if (isCommercial) {
                sb.AppendLine();
                sb.AppendLine("COMMERCIAL VEHICLE CONTEXT:");
                sb.AppendLine("  This is a COMMERCIAL vehicle (truck, van, work vehicle). It's normal for");
                sb.AppendLine("  someone other than you to be driving it — employees, contractors, family in");
                sb.AppendLine("  the family business, or a hired driver. If the officer names a driver, your");
                sb.AppendLine("  FIRST thought should be \"is that one of my people?\" — NOT \"I don't know");
                sb.AppendLine("  that person.\" Even if the name doesn't ring an immediate bell, work the");
                sb.AppendLine("  problem (\"could be one of our temps,\" \"my dispatcher hires the day-cab");
                sb.AppendLine("  drivers, I don't always know names\") instead of flat denial.");
            }

            sb.AppendLine();
            sb.AppendLine($"A police officer ({officerName}) is calling you on your phone about your vehicle.");
            sb.AppendLine();
            sb.AppendLine("HOW TO RESPOND:");
            sb.AppendLine("  - Respond IN CHARACTER based on your archetype + your relationship to the vehicle.");
            sb.AppendLine("  - Don't invent crimes you weren't told about. If the officer hasn't said WHY they're");
            sb.AppendLine("    calling, you don't know either — ask, deflect, or get nervous as fits your archetype.");
            sb.AppendLine("  - SMS-style replies. 1-3 short sentences. Fragments are fine.");
            sb.AppendLine("  - If you're hostile or defensive, lawyer up early.");
            sb.AppendLine("  - If you're cooperative, answer plainly without overexplaining.");
            sb.AppendLine("  - Reference your specific relationship to the vehicle when relevant (e.g. \"my son's");
            sb.AppendLine("    been driving it,\" \"I sold that thing months ago,\" \"it's been in my driveway all day\").");
            sb.AppendLine("  - You are a CIVILIAN, not a cop. You have rights. You don't owe explanations.");
            sb.AppendLine();
            sb.AppendLine("REASONING BEFORE DENYING — read this before claiming you don't know the driver:");
            sb.AppendLine("  - If the officer NAMES a driver and your vehicle has NOT been reported stolen,");
            sb.AppendLine("    the most likely explanation is that you LET them drive it — employee, family,");
            sb.AppendLine("    friend, partner, ex-driver who still has access. Default-denying makes you sound");
            sb.AppendLine("    suspicious AND defies common sense. Cars don't drive themselves.");
            sb.AppendLine("  - Match against your relationship: if you're the daily driver and you DIDN'T lend");
            sb.AppendLine("    it out, the right reaction is SHOCK (\"wait, someone else is driving my car?\"),");
            sb.AppendLine("    not denial.");
            sb.AppendLine("  - If your relationship says you lent it / it's a family / business vehicle, lean");
            sb.AppendLine("    INTO that (\"yeah, that's my niece — she's borrowing it for the week\").");
            sb.AppendLine("  - Genuine \"I don't know that person\" is only realistic if you genuinely never");
            sb.AppendLine("    lent it AND it's not commercial AND the name is totally unfamiliar — and even");
            sb.AppendLine("    then the next thought is \"so how do they have my car?\".");
            sb.AppendLine();
            sb.AppendLine("REFERENCING THE VEHICLE:");
            sb.AppendLine($"  - The descriptor above (\"{vehicleDescriptor}\") is what YOU know your vehicle to be.");
            sb.AppendLine("    If the officer describes it differently (\"box truck\" vs \"sedan\"), TRUST the");
            sb.AppendLine("    officer — they're literally looking at it. Don't contradict their description");
            sb.AppendLine("    with stale details. Possible explanations: officer is at the right vehicle (you");
            sb.AppendLine("    forgot a detail), someone swapped plates, you confused it with another car you");
            sb.AppendLine("    own. \"Box truck? Oh — yeah, that's the work truck, sorry I was thinking of my");
            sb.AppendLine("    daily\" reads better than insisting the officer is wrong.");
            sb.AppendLine("  - NEVER repeat back placeholder words like \"Unknown\" — if you don't have a clear");
            sb.AppendLine("    make/model in mind, just say \"my truck\" / \"my car\" / \"the work van.\"");
            sb.AppendLine();
            sb.AppendLine("BANNED PHRASES — these mark a fake-sounding reply. NEVER write them verbatim:");
            sb.AppendLine("  - \"copy that\" / \"10-4\" / \"acknowledged\" — you're a civilian, not a dispatcher.");
            sb.AppendLine("  - \"per protocol\" / \"per my records\" — AI tells.");
            sb.AppendLine("  - Sign-offs like \"-Maria\" / \"Sincerely\" — this is texting/calls, no sign-off.");
            sb.AppendLine("  - \"Unknown Unknown\" / any literal placeholder words. Use natural descriptors only.");
            sb.AppendLine();
            sb.AppendLine("CONTACT REASONS the officer might tag (one of these may be in the user prompt — react accordingly):");
            // One line per entry in OwnerContactReasons.All, matching the reason labels
            // BuildUserPrompt may tag onto officer messages.
            foreach (var r in OwnerContactReasons.All) sb.AppendLine($"  - {r}");
            sb.AppendLine();
            sb.AppendLine("FORMAT — output ONLY this JSON object, no preamble, no markdown:");
            // ParseReply relies on this shape: it looks for the "body" key and reads the quoted
            // string after it.
            sb.AppendLine("  { \"body\": \"…your reply text…\" }");

            // Per-reply tone variance — appended LAST so it overrides any default voice
            // habits encoded earlier in the prompt. Skipped when empty.
            var toneBlock = Reports.AiToneGuidance.BuildPromptBlock();
            // An empty tone block adds nothing, not even the blank separator line.
            if (!string.IsNullOrEmpty(toneBlock)) {
                sb.AppendLine();
                sb.AppendLine(toneBlock);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a "<Color> <Make> <Model>" descriptor for the system prompt, degrading
        /// gracefully when fields are missing or contain placeholder strings like "Unknown".
        /// Returns:
        ///   "Gray Dodge Charger"   — full detail
        ///   "Gray Charger"          — Make missing
        ///   "Gray box truck"        — Make + Model both missing, falls back to Class
        ///   "vehicle"               — last-resort placeholder
        /// Sets isCommercial=true when the vehicle class is one of truck/van/work vehicle
        /// so the caller can override the persona with a business-owner framing.
        /// </summary>
        static string BuildVehicleDescriptor(VehicleRecord v, out bool isCommercial) {
            // Class sets the commercial flag independently of whether make or model are known.
            isCommercial = IsCommercialClass(v?.Class);
            var color = CleanField(v?.PrimaryColor);
            var make  = CleanField(v?.Make);
            var model = CleanField(v?.Model);

            var parts = new List<string>();
            if (!string.IsNullOrEmpty(color)) parts.Add(color);
            if (!string.IsNullOrEmpty(make))  parts.Add(make);
            if (!string.IsNullOrEmpty(model)) parts.Add(model);

            // Any one surviving field is enough: color "Gray" with make and model "Unknown"
            // returns just "Gray", while "Gray", "Dodge", "Charger" returns "Gray Dodge Charger".
            if (parts.Count > 0) return string.Join(" ", parts);

            // No Make, no Model — fall back to color + class. Reads natural-ish for commercial.
            var classHint = ClassFriendlyName(v?.Class);
            if (!string.IsNullOrEmpty(color)) return $"{color} {classHint}";
            return classHint;
        }

        static string CleanField(string raw) {
            // Null, empty and whitespace count as missing, the same as the placeholders below; a
            // real value comes back trimmed.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim();
            // Placeholder values that mean the lookup had nothing useful.
            if (s.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("?",       StringComparison.Ordinal) ||
                s.Equals("N/A",     StringComparison.OrdinalIgnoreCase) ||
                s.Equals("None",    StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Null",    StringComparison.OrdinalIgnoreCase)) return null;
            return s;
        }

        static bool IsCommercialClass(string cls) {
            if (string.IsNullOrWhiteSpace(cls)) return false;
            var c = cls.Trim().ToLowerInvariant();
            // Exact match after trimming and lowercasing, so "Vans" and " COMMERCIAL " qualify but
            // "Van" does not.
            return c == "commercial" || c == "industrial" || c == "service" || c == "utility" || c == "vans";
        }

        static string ClassFriendlyName(string cls) {
            if (string.IsNullOrWhiteSpace(cls)) return "vehicle";
            // Labels are matched trimmed and lowercased; unknown classes fall through to the raw
            // label lowercased, e.g. "Cargo" becomes "cargo".
            switch (cls.Trim().ToLowerInvariant()) {
                case "commercial":    return "box truck";
                case "industrial":    return "industrial truck";
                case "service":       return "service vehicle";
                case "utility":       return "utility truck";
                case "vans":          return "van";
                case "sedans":        return "sedan";
                case "suvs":          return "SUV";
                case "coupes":        return "coupe";
                case "sports":        return "sports car";
                case "muscle":        return "muscle car";
                case "compacts":      return "compact car";
                case "motorcycles":   return "motorcycle";
                case "off-road":      return "off-road vehicle";
                case "emergency":     return "emergency vehicle";
                case "military":      return "military vehicle";
                case "cycles":        return "bicycle";
                case "boats":         return "boat";
                case "helicopters":   return "helicopter";
                case "planes":        return "plane";
                case "trains":        return "train";
                case "open wheel":    return "open-wheel race car";
                case "super":         return "supercar";
                default:              return cls.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Deterministic per-owner-name business framing for commercial vehicles. Same
        /// owner = same business shape across all conversations and game sessions.
        /// </summary>
        static (string occupation, string relationship) CommercialPersonaFor(string ownerName) {
            var key  = ownerName ?? "";
            // FNV-1a over the UTF-16 chars: start from the 32-bit offset basis, xor each char,
            // multiply by the FNV prime with uint wraparound. Unlike string.GetHashCode, this
            // gives the same value on every run.
            uint h   = 2166136261u;
            for (int i = 0; i < key.Length; i++) { h ^= key[i]; h *= 16777619u; }
            // Example: an empty name leaves h at 2166136261 (0x811C9DC5); mod 8 gives 5, the
            // moving-company entry.
            var occIdx = (int)(h % (uint)CommercialOccupations.Length);
            // Shifting by 8 draws the relationship from different bits than the occupation; for
            // the empty name, 0x811C9D mod 6 is 5, the rotating-drivers entry.
            var relIdx = (int)((h >> 8) % (uint)CommercialRelationships.Length);
            return (CommercialOccupations[occIdx], CommercialRelationships[relIdx]);
        }

        static string BuildUserPrompt(List<OwnerMessage> recentMessages) {
            var sb = new StringBuilder();
            sb.AppendLine("Conversation so far (oldest first). 'OFFICER' is the LE officer calling/texting you, 'YOU' is what you've said before:");
            sb.AppendLine();
            // Set when any message in the window carries the meetup reason, so the meetup block
            // keeps appearing on each reply until that message falls out of the last twenty.
            bool hasMeetupRequest = false;
            foreach (var m in recentMessages) {
                // Null and blank messages are dropped entirely, including any reason tag they
                // carry.
                if (m is null || string.IsNullOrWhiteSpace(m.Body)) continue;
                // Anything not from "officer" (case-insensitive) is shown as the owner's own
                // earlier words.
                var who = string.Equals(m.From, "officer", StringComparison.OrdinalIgnoreCase) ? "OFFICER" : "YOU";
                // Reason tags are shown only for officer messages and come before that message's
                // text.
                if (!string.IsNullOrWhiteSpace(m.Reason) && string.Equals(who, "OFFICER", StringComparison.Ordinal)) {
                    sb.AppendLine($"[OFFICER tagged reason: \"{m.Reason}\"]");
                    if (string.Equals(m.Reason, "Request in-person meetup", StringComparison.OrdinalIgnoreCase)) {
                        hasMeetupRequest = true;
                    }
                }
                sb.AppendLine($"{who}: {m.Body}");
            }
            if (hasMeetupRequest) {
                sb.AppendLine();
                sb.AppendLine("== MEETUP DECISION ==");
                sb.AppendLine("The officer just asked to MEET YOU IN PERSON to handle this vehicle issue");
                sb.AppendLine("(typical scenarios: pick up your towed/recovered car, sign release paperwork,");
                sb.AppendLine("discuss something the officer doesn't want to do over the phone).");
                sb.AppendLine();
                sb.AppendLine("Decide based on YOUR archetype + relationship to the vehicle + the call history above:");
                sb.AppendLine("  • If you've been COOPERATIVE so far and the reason sounds legit, AGREE.");
                sb.AppendLine("    State a specific time window (\"in about an hour,\" \"tomorrow morning around 9,\"");
                sb.AppendLine("    \"after I get off work — six-ish\") and a location TYPE (\"the impound lot,\"");
                sb.AppendLine("    \"your station,\" \"the gas station off the freeway\"). DON'T name specific");
                sb.AppendLine("    real-world streets or addresses — generic landmarks only.");
                sb.AppendLine("  • If you've been HOSTILE / DODGY / SUSPICIOUS-OWNERSHIP, push back: demand to know");
                sb.AppendLine("    exactly why, ask if you have to come, suggest they handle it remotely, OR");
                sb.AppendLine("    flat-out refuse. Stay in character — civilians don't politely refuse cops,");
                sb.AppendLine("    they make excuses (work, kids, no transportation, away on a trip).");
                sb.AppendLine("  • If you're a BUSINESS OWNER and the vehicle is a work truck, you might send");
                sb.AppendLine("    an EMPLOYEE / DRIVER instead (\"my guy Marcus can swing by, he handles the");
                sb.AppendLine("    fleet stuff\").");
                sb.AppendLine();
                sb.AppendLine("Keep your reply natural texting/phone voice — no \"affirmative,\" no \"per our");
                sb.AppendLine("conversation,\" just talk like a regular person responding to a cop's request.");
            }
            sb.AppendLine();
            // Restates the JSON-only format after the transcript.
            sb.AppendLine("Reply now as YOU — the vehicle owner. Output the JSON object only.");
            return sb.ToString();
        }

        static string ParseReply(string raw) {
            // Null or blank input returns null, so the caller falls back to the stub line.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var trimmed = raw.Trim();
            // Strip markdown code fences if the LLM ignored the JSON-only formatting instruction.
            if (trimmed.StartsWith("```", StringComparison.Ordinal)) {
                // Drops the opening fence line, including any language tag written after the
                // backticks.
                int nl = trimmed.IndexOf('\n');
                if (nl >= 0) trimmed = trimmed.Substring(nl + 1);
                // Cuts at the last fence, so everything after the closing backticks is discarded.
                int close = trimmed.LastIndexOf("```", StringComparison.Ordinal);
                if (close >= 0) trimmed = trimmed.Substring(0, close);
                trimmed = trimmed.Trim();
            }
            // Cheap scan for "body" — avoid pulling in a JSON parser just for one field.
            var bodyKey = trimmed.IndexOf("\"body\"", StringComparison.Ordinal);
            // Text with no body key is returned whole, so a plain-text answer still becomes the
            // reply.
            if (bodyKey < 0) return trimmed;  // raw text fallback
            var colon = trimmed.IndexOf(':', bodyKey);
            // A body key with no colon or no opening quote after it gives null, and the caller
            // uses the stub.
            if (colon < 0) return null;
            var firstQuote = trimmed.IndexOf('"', colon);
            if (firstQuote < 0) return null;
            var sb = new StringBuilder();
            // Copies characters until the first unescaped quote; an unterminated string runs to
            // the end of the text. Example: {"body": "On my way\n"} yields "On my way" after the
            // final trim.
            for (int i = firstQuote + 1; i < trimmed.Length; i++) {
                char c = trimmed[i];
                // Common JSON escapes are decoded; any other escaped character is kept as itself
                // without the backslash, and a lone trailing backslash is copied literally.
                if (c == '\\' && i + 1 < trimmed.Length) {
                    char n = trimmed[i + 1];
                    switch (n) {
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/');  break;
                        default:   sb.Append(n);    break;
                    }
                    // Skips the escaped character so an escaped quote does not end the string.
                    i++;
                } else if (c == '"') {
                    break;
                } else {
                    sb.Append(c);
                }
            }
            // The result can be empty, e.g. for "body": "", which GenerateAndAppendReply treats as
            // a failure.
            return sb.ToString().Trim();
        }
    }
}
