using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Data
{
    /// <summary>
    /// The phone's two core orchestrations:
    ///
    /// 1) <see cref="OnOfficerMessage"/> saves the officer's outgoing message and
    ///    schedules a reply on a background task, so the UI bridge returns right away
    ///    and never waits on OpenAI. It returns the saved officer message so the UI
    ///    can paint it immediately.
    ///
    /// 2) <see cref="GenerateAndAppendReply"/> takes the context from PhoneThreadStore,
    ///    sends it to OpenAiClient with a persona-specific system prompt (ped or
    ///    stranger), and appends the parsed reply to the same thread. If anything
    ///    fails (no key, network, parse), a short stub reply is used instead, so the
    ///    officer never waits for a reply that won't come.
    /// </summary>
    internal static class PhoneService
    {
        // Simulated "typing" delay before the ped's reply: 3–12 s. The OpenAI call is
        // made after this delay.
        private const int ActiveTypingMinSeconds = 3;
        private const int ActiveTypingMaxSeconds = 12;

        // Number of recent messages from the thread sent to OpenAI for the persona, so
        // the ped can refer to what the officer said a few messages ago. Kept small for cost.
        private const int ContextMessageCount = 20;

        /// <summary>
        /// This single Random is shared by reply tasks on worker threads without a lock.
        /// </summary>
        private static readonly Random _rng = new Random();

        // Per-conversation gate: only one async reply per (officer, phone) thread at a
        // time. When the officer sends several messages quickly, this stops replies
        // from piling up out of order.
        private static readonly HashSet<string> _inFlight = new HashSet<string>();
        private static readonly object _inFlightLock = new object();
        // Threads that got a new officer message after the pending reply read the thread.
        private static readonly HashSet<string> _replyAgain = new HashSet<string>();

        // No lifecycle work yet; kept as no-op stubs.
        public static void Start() { }
        public static void Stop() { }

        /// <summary>
        /// Saves the officer's outgoing message, schedules an async reply on a worker
        /// task, and returns the saved officer message.
        /// </summary>
        public static PhoneMessage OnOfficerMessage(string officerName, string rawPhone, string body)
        {
            // A blank officer name is replaced so the thread key and the reply lock key are never
            // built from an empty name.
            if (string.IsNullOrWhiteSpace(officerName)) officerName = "Unknown Officer";

            string normalized = PhonePool.Normalize(rawPhone);
            if (normalized == null)
            {
                Log.Info($"PhoneService.OnOfficerMessage: '{rawPhone}' didn't normalize to 10 digits — refusing.");
                return null;
            }

            // Work out the contact kind and label BEFORE saving, so the thread store gets
            // the right values with the first message that creates the thread.
            string kind;
            string label;
            string pedIdentityKey = null;

            // Reserved numbers never reach the registry or the stranger pool, so a 555 number
            // always gets the automatic reply even if a stranger persona could exist for it.
            if (PhonePool.IsReserved(normalized))
            {
                // 555 fiction block, N11 service codes, 1-digit-leading, etc.
                kind = "not-in-service";
                label = PhonePool.Display(normalized);
            }
            else
            {
                var entry = PhoneRegistry.LookupByPhone(normalized);
                if (entry != null)
                {
                    kind = "ped";
                    // A registry entry with no name still gets a readable label from the formatted
                    // number.
                    label = entry.FullName ?? PhonePool.Display(normalized);
                    pedIdentityKey = entry.IdentityKey;
                }
                else
                {
                    // Unregistered number: a deterministic stranger persona.
                    var stranger = StrangerPool.ForPhone(normalized);
                    kind = "stranger";
                    // If no stranger persona is found, the thread still opens under the formatted
                    // number.
                    label = stranger?.FullName ?? PhonePool.Display(normalized);
                }
            }

            // 1) Save the officer's message right away, so the UI shows it in the next snapshot.
            var officerMsg = new PhoneMessage
            {
                From = "officer",
                Body = body ?? "",
                SentAt = DateTime.Now,
                Status = "Sent",
                IsRead = true,
            };
            // The message is saved before the reply is scheduled, so the reply task's thread
            // snapshot already contains it.
            var saved = PhoneThreadStore.Append(officerName, normalized, kind, label, pedIdentityKey, officerMsg);

            // 2) Schedule the reply on a background task and return to the caller NOW,
            //    so the bridge doesn't have to wait.
            ScheduleReply(officerName, normalized, kind, pedIdentityKey);
            return saved;
        }

        // ----------------------- reply generation ------------------------

        // Runs the reply on a background task so the bridge can return right away.
        // The _inFlight set allows one reply per thread at a time. If the officer sends
        // three messages in a row, they get ONE reply that reads the whole conversation,
        // not three partial replies out of order.
        private static void ScheduleReply(string officerName, string phone, string kind, string pedIdentityKey)
        {
            // The key includes the officer name, so two officers texting the same number get
            // separate replies.
            string lockKey = officerName + "|" + phone;
            lock (_inFlightLock)
            {
                // A message sent while a reply is pending is marked; if the pending reply has
                // already read the thread, another reply is scheduled when it finishes.
                if (_inFlight.Contains(lockKey)) { _replyAgain.Add(lockKey); return; }
                _inFlight.Add(lockKey);
            }

            // A not-in-service number skips both the typing delay and the AI call. It gets
            // a fixed automatic reply, as a real carrier would send.
            if (kind == "not-in-service")
            {
                Task.Run(() =>
                {
                    try
                    {
                        AppendNisAutoReply(officerName, phone);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("PhoneService: NIS auto-reply failed.", ex);
                    }
                    finally
                    {
                        // The gate is released in finally so a failed reply cannot block the
                        // thread forever.
                        bool again;
                        lock (_inFlightLock) { _inFlight.Remove(lockKey); again = _replyAgain.Remove(lockKey); }
                        if (again) ScheduleReply(officerName, phone, kind, pedIdentityKey);
                    }
                });
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Random.Next has an exclusive upper bound, hence the +1; the result is a
                    // whole number of seconds from 3 to 12, for example 7 gives 7000 ms.
                    int delayMs = _rng.Next(ActiveTypingMinSeconds, ActiveTypingMaxSeconds + 1) * 1000;
                    // ConfigureAwait(false) keeps the continuation on the thread pool; nothing
                    // here needs the original context.
                    await Task.Delay(delayMs).ConfigureAwait(false);

                    // The thread is read only after the delay, so messages sent during the typing
                    // time go into the same prompt.
                    lock (_inFlightLock) { _replyAgain.Remove(lockKey); }
                    GenerateAndAppendReply(officerName, phone, kind, pedIdentityKey);
                }

                catch (Exception ex)
                {
                    Log.Error($"PhoneService.ScheduleReply: typing-delay path threw ({phone}).", ex);
                }
                finally
                {
                    bool again;
                    lock (_inFlightLock) { _inFlight.Remove(lockKey); again = _replyAgain.Remove(lockKey); }
                    if (again) ScheduleReply(officerName, phone, kind, pedIdentityKey);
                }
            });
        }

        // A not-in-service number gets a fixed reply instead of an AI call, the way
        // a real carrier sends an automatic reply for a number that is not in service.
        private static void AppendNisAutoReply(string officerName, string phone)
        {
            string body = "The number you have dialed — " + PhonePool.Display(phone)
                + " — is not in service. Please check the number and try again. Message 1 of 1.";
            var msg = new PhoneMessage
            {
                From = "ped",
                Body = body,
                SentAt = DateTime.Now,
                Status = "Delivered",
                IsRead = false,
            };
            // The label here is fixed at "Not in service" rather than the formatted number used
            // when the thread was created.
            PhoneThreadStore.Append(officerName, phone, "not-in-service", "Not in service", null, msg);
            Log.Info($"PhoneService: NIS auto-reply for {phone}.");
        }

        // One round-trip to OpenAI to produce the ped's next reply. If anything in the
        // chain fails, it falls back to a short stub reply, so the officer never sees an error.
        private static void GenerateAndAppendReply(string officerName, string phone, string kind, string pedIdentityKey)
        {
            string body = TryGenerateReply(officerName, phone, kind, pedIdentityKey, out string err);
            // Any failure, including an empty parsed reply, falls back to a stub, so every
            // scheduled reply appends exactly one message.
            if (string.IsNullOrEmpty(body))
            {
                body = FallbackStub(kind, phone, pedIdentityKey);
                Log.Info($"PhoneService: stub fallback for {phone} ({kind}). err={err}");
            }

            // Look up the contact label again, in case the first message only got the
            // generic number display and a real name is now known for the thread header.
            string label = ResolveContactLabel(phone, kind, pedIdentityKey);
            var msg = new PhoneMessage
            {
                From = "ped",
                Body = body,
                SentAt = DateTime.Now,
                Status = "Delivered",
                IsRead = false,
            };
            PhoneThreadStore.Append(officerName, phone, kind, label, pedIdentityKey, msg);
        }

        private static string TryGenerateReply(string officerName, string phone, string kind, string pedIdentityKey, out string error)
        {
            error = null;
            if (!Secrets.IsConfigured)
            {
                error = "OpenAI key not configured";
                return null;
            }

            // Snapshot last N messages into the prompt.
            var thread = PhoneThreadStore.GetThread(officerName, phone);
            // Skip keeps only the last ContextMessageCount messages; with 25 messages it skips 5
            // and sends 20, and Math.Max keeps the skip at 0 for short threads.
            var recent = thread?.Messages is null
                ? new List<PhoneMessage>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(thread.Messages, Math.Max(0, thread.Messages.Count - ContextMessageCount)));

            // Every kind other than "ped" gets the stranger prompt; not-in-service numbers never
            // get here because they return earlier.
            string systemMsg = kind == "ped"
                ? BuildPedSystemPrompt(officerName, phone, pedIdentityKey)
                : BuildStrangerSystemPrompt(officerName, phone);
            // A stranger with no persona gives a null prompt, which sends the reply to the stub
            // instead of the model.
            if (string.IsNullOrEmpty(systemMsg))
            {
                error = "system prompt resolution failed";
                return null;
            }
            string userMsg = BuildUserPrompt(recent);

            var messages = new List<OpenAiClient.Message>
            {
                new OpenAiClient.Message { role = "system", content = systemMsg },
                new OpenAiClient.Message { role = "user",   content = userMsg },
            };

            try
            {
                string raw = OpenAiClient.SendChat(
                    Secrets.OpenAiModel,
                    Secrets.OpenAiKey,
                    messages,
                    jsonMode: true,
                    temperature: 0.7);
                return ParseReply(raw);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warn($"PhoneService.TryGenerateReply: OpenAi call failed for {phone}: {ex.Message}");
                return null;
            }
        }

        // Ped persona: looks up the ped's record (personality flags, arrest history) so the
        // prompt matches the actual game state. If the record is gone, it falls back to a
        // generic persona.
        private static string BuildPedSystemPrompt(string officerName, string phone, string pedIdentityKey)
        {
            PedRecord ped = null;
            if (!string.IsNullOrEmpty(pedIdentityKey))
            {
                try
                {
                    // Only records returned by GetRecent are searched, so an older ped falls
                    // through to the generic persona even if they are in the registry.
                    ped = System.Linq.Enumerable.FirstOrDefault(
                        RecordsStore.GetRecent(),
                        r => string.Equals(r.IdentityKey, pedIdentityKey, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    Log.Info($"PhoneService: RecordsStore lookup threw — {ex.Message}");
                }
            }

            var sb = new System.Text.StringBuilder();

            string prettyPhone = PhonePool.Display(phone);

            // The header differs depending on whether the ped's record was found.
            if (ped != null)
            {
                sb.AppendLine($"You are {ped.FullName}. A police officer ({officerName}) just texted your");
                sb.AppendLine($"personal phone ({prettyPhone}). React in character.");
                sb.AppendLine();
                sb.AppendLine("WHO YOU ARE:");
                AppendPedSelfFacts(sb, ped);
                sb.AppendLine();
                sb.AppendLine("CONTEXT — HOW THE OFFICER GOT YOUR NUMBER:");
                sb.AppendLine("  Most likely you gave it out to an officer in a recent in-person interaction, or");
                sb.AppendLine("  the officer pulled it from a records lookup. Don't act surprised that they have");
                sb.AppendLine("  it — but if you'd never expect police contact, you can be wary.");
            }
            else
            {
                string ownerName = PhoneRegistry.LookupByPhone(phone)?.FullName ?? "someone";
                sb.AppendLine($"You are {ownerName}. A police officer ({officerName}) just texted your personal");
                sb.AppendLine($"phone ({prettyPhone}). React in character — you're an ordinary civilian.");
            }

            sb.AppendLine();
            AppendCommonRules(sb, isStranger: false);
            return sb.ToString();
        }

        private static void AppendPedSelfFacts(System.Text.StringBuilder sb, PedRecord r)
        {
            // A short summary of the ped's record, so the model stays close to it.
            if (!string.IsNullOrWhiteSpace(r.AddressArea)) sb.AppendLine($"  - Live around {r.AddressArea}.");
            if (r.OnParole)  sb.AppendLine($"  - Currently on parole.");
            if (r.OnProbation) sb.AppendLine($"  - Currently on probation.");
            if (r.Wanted)
            {
                // A wanted ped with no warrant details is treated as openly aware of the warrant.
                var awr = r.Warrant?.Awareness ?? WarrantAwareness.Open;
                if (awr == WarrantAwareness.Defensive)
                    sb.AppendLine($"  - You know there's an active warrant but you DENY it and stonewall.");
                else if (awr == WarrantAwareness.Unaware)
                    sb.AppendLine($"  - You genuinely don't know about it (some old paperwork, missed mail).");
                else
                    sb.AppendLine($"  - You know there's an active warrant; you'll admit it if pressed.");
            }
            if (r.PersonalityFlags != null && r.PersonalityFlags.Count > 0)
            {
                sb.AppendLine($"  - Personality / advisory flags:");
                foreach (var id in r.PersonalityFlags)
                {
                    var def = PedFlagDefinitions.CatalogById(id);
                    // Flag IDs missing from the catalog are skipped silently, so the heading can
                    // appear with no entries below it.
                    if (def != null) sb.AppendLine($"      • {def.Name} — {def.Description}");
                }
            }
            int arrests = r.ArrestHistory?.Count ?? 0;
            int cites   = r.CitationHistory?.Count ?? 0;
            if (arrests > 0 || cites > 0)
                sb.AppendLine($"  - Prior record: {arrests} arrest(s), {cites} citation(s).");
            else
                sb.AppendLine($"  - No prior arrests or citations.");
        }

        private static string BuildStrangerSystemPrompt(string officerName, string phone)
        {
            var stranger = StrangerPool.ForPhone(phone);
            if (stranger == null) return null;

            var sb = new System.Text.StringBuilder();
            string prettyPhone = PhonePool.Display(phone);
            sb.AppendLine($"You are {stranger.FullName}, a civilian. A police officer ({officerName}) just texted");
            sb.AppendLine($"your personal phone ({prettyPhone}). You DO NOT KNOW this officer and have no idea why");
            sb.AppendLine($"they're contacting you. Maybe they got a wrong number, maybe a tip line gave them");
            sb.AppendLine($"yours, maybe you witnessed something you don't realise. You'll find out by asking.");
            sb.AppendLine();
            sb.AppendLine("WHO YOU ARE:");
            sb.AppendLine($"  - Background: {stranger.OccupationHint}.");
            sb.AppendLine($"  - Personality: {stranger.ArchetypeDescription}");
            sb.AppendLine($"  - You are NOT a criminal, you have no warrants, you're not in trouble.");
            sb.AppendLine($"  - This is YOUR phone — when the officer asks you to identify yourself, you'd give");
            sb.AppendLine($"    your name ({stranger.FullName}) the way anyone would in a normal conversation.");
            sb.AppendLine();
            sb.AppendLine("HOW TO RESPOND:");
            sb.AppendLine("  - First reply: confusion is appropriate — \"who is this?\" / \"is this a real cop?\".");
            sb.AppendLine("    Ask them to explain WHY they're calling/texting you. Don't refuse to talk.");
            sb.AppendLine("  - If they explain themselves credibly, LISTEN. Help if you can. Most people would.");
            sb.AppendLine("  - If they want info you don't have, say so plainly (\"I have no idea who that is\").");
            sb.AppendLine("  - If they ask you to come down to a station / give a statement, your archetype");
            sb.AppendLine("    decides whether you agree, ask to schedule, or want a callback to verify.");
            sb.AppendLine();
            AppendCommonRules(sb, isStranger: true);
            return sb.ToString();
        }

        private static void AppendCommonRules(System.Text.StringBuilder sb, bool isStranger)
        {
            sb.AppendLine("STYLE:");
            sb.AppendLine("  - SMS-style replies. 1-3 short sentences. Fragments OK. No paragraphs.");
            sb.AppendLine("  - You're texting, not on a radio. \"copy that\" / \"10-4\" are AI-tell phrases — never");
            sb.AppendLine("    write them. \"Per protocol\" / \"per my records\" are also banned.");
            sb.AppendLine("  - No sign-offs (\"-Maria\", \"Sincerely\"). It's texting.");
            sb.AppendLine("  - Don't volunteer crimes you weren't told about.");
            if (isStranger)
            {
                sb.AppendLine("  - You're an ordinary civilian. You have rights. You can ask questions, you can");
                sb.AppendLine("    hang up, but DEFAULTING TO HOSTILITY would be weird — a random cop text is");
                sb.AppendLine("    surprising, not threatening on its own.");
            }
            sb.AppendLine();
            sb.AppendLine("FORMAT — output ONLY this JSON object, no preamble, no markdown:");
            sb.AppendLine("  { \"body\": \"…your reply text…\" }");

            // Shared tone guidance block, appended when available.
            string toneBlock = EltaRen.Reports.AiToneGuidance.BuildPromptBlock();
            // The tone block is optional; an empty result leaves the prompt ending at the JSON
            // format line.
            if (!string.IsNullOrEmpty(toneBlock))
            {
                sb.AppendLine();
                sb.AppendLine(toneBlock);
            }
        }

        private static string BuildUserPrompt(List<PhoneMessage> recent)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Conversation so far (oldest first). 'OFFICER' is the cop texting you, 'YOU' is what you've already said:");
            sb.AppendLine();
            foreach (var m in recent)
            {
                // Blank or null messages are dropped so the transcript has no empty speaker lines.
                if (m == null || string.IsNullOrWhiteSpace(m.Body)) continue;
                // Anything not from the officer is labeled YOU, including the automatic and stub
                // replies already saved in the thread.
                string who = string.Equals(m.From, "officer", StringComparison.OrdinalIgnoreCase) ? "OFFICER" : "YOU";
                sb.AppendLine($"{who}: {m.Body}");
            }
            sb.AppendLine();
            sb.AppendLine("Reply now as YOU. Output the JSON object only.");
            return sb.ToString();
        }

        // One fixed reply per persona: known peds get a generic reply, strangers get one
        // chosen by their archetype.
        private static string FallbackStub(string kind, string phone, string pedIdentityKey)
        {
            switch (kind)
            {
                case "ped":
                    return "Yeah? Who is this?";

                default: // stranger — read the archetype to pick a generic in-character stub
                    var stranger = StrangerPool.ForPhone(phone);
                    // A missing persona or archetype becomes an empty string, which falls to the
                    // default stub.
                    string arch = (stranger?.Archetype ?? "").ToLowerInvariant();
                    switch (arch)
                    {
                        case "cooperative":
                            return "Sorry, who's this? You said you're a cop?";
                        case "confused":
                            return "Hello? I don't... who is this please?";
                        case "busy":
                            return "I'm in the middle of something — what is this about?";
                        case "defensive":
                            return "Who is this and how'd you get my number?";
                        case "polite-skeptic":
                            return "Officer, can I get your badge number? I'd like to call the station back to verify.";
                        case "bored":
                            return "Yeah?";
                        default:
                            return "Who is this?";
                    }
            }
        }

        // Display name for the phone thread's header. PhoneThreadStore sets its own label
        // with the first message. This keeps the label consistent when it is looked up
        // again mid-conversation.
        private static string ResolveContactLabel(string phone, string kind, string pedIdentityKey)
        {
            // This matches the label AppendNisAutoReply writes, so both paths use the same header
            // text.
            if (kind == "not-in-service") return "Not in service";
            if (kind == "ped")
            {
                var entry = PhoneRegistry.LookupByPhone(phone);
                if (entry != null && !string.IsNullOrWhiteSpace(entry.FullName)) return entry.FullName;
            }
            if (kind == "stranger")
            {
                var stranger = StrangerPool.ForPhone(phone);
                if (stranger != null && !string.IsNullOrWhiteSpace(stranger.FullName)) return stranger.FullName;
            }
            // A registry entry that has disappeared, or a persona with no name, falls back to the
            // formatted number.
            return PhonePool.Display(phone);
        }

        /// <summary>
        /// Pulls the "body" string out of a JSON object the LLM was supposed to emit.
        /// If the model wrapped the JSON in markdown fences, they are removed first.
        /// If there is no "body" key, the trimmed text itself is returned.
        /// </summary>
        private static string ParseReply(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Trim markdown fences if present.
            string txt = raw.Trim();
            // Only fences at the very start are removed; the first line is dropped so a language
            // tag such as ```json goes with it.
            if (txt.StartsWith("```", StringComparison.Ordinal))
            {
                int nl = txt.IndexOf('\n');
                if (nl >= 0) txt = txt.Substring(nl + 1);
                int fence = txt.LastIndexOf("```", StringComparison.Ordinal);
                if (fence >= 0) txt = txt.Substring(0, fence);
                txt = txt.Trim();
            }

            int bodyKey = txt.IndexOf("\"body\"", StringComparison.Ordinal);
            // Text with no "body" key is treated as the reply itself, so a plain-text answer is
            // still shown.
            if (bodyKey < 0) return txt; // model returned just the bare string

            int colon = txt.IndexOf(':', bodyKey);
            if (colon < 0) return null;
            // This finds the first quote after the colon, so a non-string value such as a number
            // leads to the next quoted text or to null.
            int openQuote = txt.IndexOf('"', colon);
            if (openQuote < 0) return null;

            // Walk forward to the closing quote, handling escape sequences.
            var sb = new System.Text.StringBuilder();
            for (int i = openQuote + 1; i < txt.Length; i++)
            {
                char c = txt[i];
                if (c == '\\' && i + 1 < txt.Length)
                {
                    char n = txt[i + 1];
                    switch (n)
                    {
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/');  break;
                        default:   sb.Append(n);    break;
                    }
                    i++;
                    continue;
                }
                // An unterminated string returns everything up to the end of the text, including
                // any trailing brace.
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
