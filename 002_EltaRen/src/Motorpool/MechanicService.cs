using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Async driver for one mechanic chat exchange. After the officer posts a
    /// message, this builds a prompt with the persona's character profile + the
    /// vehicle's current state + recent thread history, calls OpenAI, and appends
    /// the NPC's reply to the thread. Quiet fallback (canned phrases per persona,
    /// rotating so the same officer asking twice doesn't hear the same line) on
    /// any AI failure so the UI never thinks it's broken.
    /// </summary>
    internal static class MechanicService
    {
        /// <summary>
        /// Caps prompt size; with 20 messages in the thread, only the last 8 (indexes 12 to 19) are
        /// sent.
        /// </summary>
        const int ContextMessageCount = 8;   // last N messages of thread fed to the prompt

        /// <summary>
        /// Append the officer's message + queue an AI reply on the threadpool. Returns
        /// immediately; the NPC's reply lands in the thread asynchronously when the
        /// LLM responds.
        /// </summary>
        public static void OnPlayerMessage(string profileId, string vehicleId, string body)
        {
            // A blank profile shares one "default" thread space and maps to the first persona.
            if (string.IsNullOrWhiteSpace(profileId)) profileId = "default";
            if (string.IsNullOrWhiteSpace(vehicleId)) return;
            if (string.IsNullOrWhiteSpace(body)) return;

            var persona = MechanicPool.ForProfile(profileId);
            if (persona == null)
            {
                Core.Log.Warn("MechanicService.OnPlayerMessage: no persona for profile " + profileId);
                return;
            }

            // The thread must exist before the append, and the officer's message must be stored
            // before the worker reads history, so the model sees it.
            MechanicThreadStore.EnsureThread(profileId, vehicleId, persona.Id);
            MechanicThreadStore.AppendMessage(profileId, vehicleId, new MechanicMessage
            {
                From = "officer",
                Body = body.Trim(),
                SentAt = DateTime.Now,
                Status = "Delivered",
                IsRead = true
            });

            // The reply is produced on a pool thread; the catch keeps an exception from escaping
            // the work item, which would end the process.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { DispatchReply(profileId, vehicleId, persona); }
                catch (Exception ex) { Core.Log.Warn("MechanicService.DispatchReply threw: " + ex.Message); }
            });
        }

        private static void DispatchReply(string profileId, string vehicleId, MechanicPersona persona)
        {
            string replyBody = null;
            string replyAction = null;
            // Without a configured key, the AI call is skipped and the canned fallback is used
            // directly.
            if (Secrets.IsConfigured)
            {
                var replyObj = TryGenerateReply(profileId, vehicleId, persona, out string error);
                if (replyObj == null)
                {
                    Core.Log.Warn("MechanicService: LLM reply failed (" + (error ?? "?") + "), falling back to stub.");
                }
                else
                {
                    replyBody = replyObj.Body;
                    replyAction = replyObj.Action;
                }
            }
            // An empty AI body also falls back, so a mechanic message is always appended.
            if (string.IsNullOrWhiteSpace(replyBody))
                replyBody = FallbackStub(persona, profileId, vehicleId);

            // If the AI dispatched the vehicle to the shop, flip its status
            // and schedule the repair. Best-effort — if the vehicle's already in shop or
            // destroyed, just skip (the message still says "I'll take a look").
            string sentActionTag = null;
            // The AI's action is only a request; the tag stored on the message reflects whether
            // the dispatch actually happened.
            if (string.Equals(replyAction, "sent_to_shop", StringComparison.OrdinalIgnoreCase))
            {
                if (TrySendToShop(vehicleId, persona)) sentActionTag = "sent_to_shop";
            }

            MechanicThreadStore.AppendMessage(profileId, vehicleId, new MechanicMessage
            {
                From = "mechanic",
                Body = replyBody,
                SentAt = DateTime.Now,
                Status = "Delivered",
                IsRead = false,
                Action = sentActionTag // bubble metadata — null when nothing actionable happened
            });
        }

        /// <summary>
        /// Auto-send the vehicle to the shop when the AI mechanic decides to: flip
        /// status to Maintenance, clear operator, start the repair countdown at the
        /// user's configured budget cap. Returns false if the vehicle's checked out
        /// to the player, already in shop or destroyed (no-op).
        /// </summary>
        private static bool TrySendToShop(string vehicleId, MechanicPersona persona)
        {
            try
            {
                var rec = MotorpoolFleetStore.Find(vehicleId);
                // Missing vehicles or configs count as "not sent", not as errors.
                if (rec?.Config == null) return false;
                // If a player is driving it, sending to shop is awkward — skip the action and
                // let the AI's reply tell the officer to drop it off when they're done.
                if (rec.CurrentOperatorIsPlayer) return false;
                if (rec.Status == MotorpoolStatus.Destroyed) return false;
                // Maintenance without an ETA still gets a repair started, so a stalled maintenance
                // record can be scheduled again.
                if (rec.Status == MotorpoolStatus.Maintenance && rec.RepairEtaUtc.HasValue) return false; // already in repair

                // Falls back to the "high" tier when settings or the budget value are missing.
                string budgetTier = EltaRen.Core.UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high";

                bool ok = MotorpoolFleetStore.MutateRecord(vehicleId, r =>
                {
                    // Clears every operator field together so no stale driver remains on a vehicle
                    // in the shop.
                    r.Status = MotorpoolStatus.Maintenance;
                    r.CurrentOperator = "";
                    r.CurrentOperatorIsPlayer = false;
                    r.OperatorProfileId = "";
                    MotorpoolRepairPlanner.StartRepair(r, budgetTier, DateTime.UtcNow);
                });
                if (ok)
                {
                    MotorpoolFleetStore.AppendHistory(vehicleId, "StatusChange", persona?.LastName ?? "shop",
                        "Sent to shop by mechanic — repair scheduled (budget cap " + MotorpoolRepairPlanner.CapPercentForBudget(budgetTier) + "%).");
                    // Notify listeners so any open UI reflects the new maintenance status.
                    try { MotorpoolFleetStore.RaiseChanged(); }
                    catch (Exception notifyEx) { Core.Log.Warn("MechanicService.TrySendToShop notify threw: " + notifyEx.Message); }
                }
                return ok;
            }
            catch (Exception ex)
            {
                // Any failure reports false, so the reply is still posted, just without the
                // sent_to_shop tag.
                Core.Log.Warn("MechanicService.TrySendToShop threw: " + ex.Message);
                return false;
            }
        }

        private static MechanicReply TryGenerateReply(
            string profileId, string vehicleId, MechanicPersona persona, out string error)
        {
            error = null;
            var rec = MotorpoolFleetStore.Find(vehicleId);
            // Fails early without calling the API; the caller then uses the fallback line.
            if (rec?.Config == null) { error = "Vehicle not found in fleet."; return null; }

            var allMessages = MechanicThreadStore.Messages(profileId, vehicleId);
            // Skip never gets a negative count, so short threads are sent whole.
            var recent = allMessages
                .Skip(Math.Max(0, allMessages.Count - ContextMessageCount))
                .ToList();

            string systemPrompt = BuildSystemPrompt(persona, rec);
            string userPrompt   = BuildUserPrompt(recent, rec);

            var messages = new List<OpenAiClient.Message>
            {
                new OpenAiClient.Message { role = "system", content = systemPrompt },
                new OpenAiClient.Message { role = "user",   content = userPrompt }
            };

            try
            {
                // Temperature 0.7 leaves room for varied wording, which the prompt asks for.
                string raw = OpenAiClient.SendChat(Secrets.OpenAiModel, Secrets.OpenAiKey, messages, true, 0.7);
                return ParseReply(raw);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The LLM is supposed to return JSON of shape { "body": "...", "action": "..." }
        /// per the system prompt. We try a JSON parse first; if that fails (model went
        /// off-script and replied in raw prose), fall back to treating the entire raw
        /// string as the body — better to show the message than to drop it.
        /// </summary>
        private static MechanicReply ParseReply(string raw)
        {
            // Returning null makes DispatchReply log a failure and use the fallback.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Strip markdown fences if the model wrapped its JSON in ```json ... ``` despite instructions.
            string trimmed = raw.Trim();
            // Drops the opening fence line, including any language tag, and everything from the
            // last fence on.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                int firstNewline = trimmed.IndexOf('\n');
                if (firstNewline >= 0) trimmed = trimmed.Substring(firstNewline + 1);
                int lastFence = trimmed.LastIndexOf("```", StringComparison.Ordinal);
                if (lastFence >= 0) trimmed = trimmed.Substring(0, lastFence);
                trimmed = trimmed.Trim();
            }

            // Tolerant manual JSON extraction — pulling in a full parser dependency for two
            // string fields isn't warranted, and substring scanning is forgiving if the model
            // adds whitespace or returns single-line vs pretty JSON.
            string body   = ExtractJsonString(trimmed, "body");
            string action = ExtractJsonString(trimmed, "action");

            // Prose answers with no "body" field are shown as they are rather than dropped.
            if (string.IsNullOrWhiteSpace(body))
            {
                // Couldn't extract body — treat whole raw string as body.
                body = trimmed;
            }
            return new MechanicReply
            {
                Body   = body?.Trim(),
                Action = string.IsNullOrWhiteSpace(action) ? null : action.Trim().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Pull a "key": "value" string out of a JSON-ish blob. Handles escaped quotes
        /// and newlines inside the value. Returns null if the key or value can't be found.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;
            string needle = "\"" + key + "\"";
            // The key search ignores case and takes the first hit, so the key name appearing
            // earlier inside another string value can mislead it.
            int keyAt = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (keyAt < 0) return null;
            int colonAt = json.IndexOf(':', keyAt + needle.Length);
            if (colonAt < 0) return null;
            // Find the opening quote of the value, allowing whitespace.
            int startQuote = json.IndexOf('"', colonAt + 1);
            if (startQuote < 0) return null;
            var sb = new System.Text.StringBuilder();
            for (int i = startQuote + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    char next = json[i + 1];
                    switch (next)
                    {
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        default:   sb.Append(next); break;
                    }
                    i++;
                    continue;
                }
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            // An unterminated value returns what was read so far instead of null.
            return sb.ToString(); // unterminated; return whatever we got
        }

        private static string BuildSystemPrompt(MechanicPersona persona, MotorpoolVehicleRecord record)
        {
            // A missing snapshot reads as default values, so the prompt still renders.
            var snap = record.LastSnapshot ?? new MotorpoolVehicleStateSnapshot();
            string vehLine = string.Format(
                "Vehicle: {0} ({1}) — {2} unit. Plate {3}. " +
                "Current condition: engine {4:F0}/1000 HP, body {5:F0}/1000 HP, tank {6:F0}/1000 HP, dirt {7:F0}/15, " +
                "odometer {8:F0} mi, oil life {9:F0}%, {10} collisions logged, status {11}.",
                record.Config.DisplayName, record.Config.ModelName?.ToUpperInvariant(),
                record.Config.UnitTypeName, record.Config.PlateText,
                snap.EngineHealth, snap.BodyHealth, snap.TankHealth, snap.DirtLevel,
                snap.OdometerMiles, snap.OilLifePct, snap.CollisionCount, record.Status);

            string conditionCue = ConditionCue(snap);
            bool inUse = record.CurrentOperatorIsPlayer;

            // Voice-first prompt: the persona's Style field is the entire character
            // description. The model imitates the observable writing behavior directly,
            // no item-flags-then-translate layer between.
            var sb = new System.Text.StringBuilder();
            // The nickname is preferred in the quoted name, with the last name used if it is
            // blank.
            sb.AppendLine("You are " + persona.FullName + " (\"" + (string.IsNullOrWhiteSpace(persona.Nickname) ? persona.LastName : persona.Nickname) + "\"), a mechanic at the department motor pool.");
            sb.AppendLine("Specialty: " + (persona.Specialty ?? "general repair"));
            sb.AppendLine();
            sb.AppendLine("WRITING VOICE (imitate this — observable behavior, not a personality label):");
            sb.AppendLine(persona.Style ?? "Brief, practical, mechanic shorthand.");
            sb.AppendLine();
            sb.AppendLine("YOU ARE TEXTING WITH A POLICE OFFICER about a fleet vehicle they drive.");
            sb.AppendLine(vehLine);
            sb.AppendLine("Condition cue: " + conditionCue);
            sb.AppendLine();
            sb.AppendLine("HOW THIS CONVERSATION WORKS:");
            sb.AppendLine("- The officer is texting you because something might be wrong with the vehicle.");
            sb.AppendLine("- Ask 1-2 specific diagnostic questions if you don't have enough info yet (e.g. \"what color is the smoke?\", \"is it pulling left or right?\", \"any warning lights?\", \"happens cold or hot?\").");
            sb.AppendLine("- Once you have a clear picture — or if the condition cue above already screams a problem — DECIDE on your own whether to bring the vehicle in.");
            sb.AppendLine("- When you decide to bring it in, set action=\"sent_to_shop\" in your response. The motor pool system will automatically flip the vehicle to Maintenance and schedule the repair. The officer doesn't have a separate \"send to shop\" button — your decision IS the dispatch.");
            sb.AppendLine("- If the issue sounds minor and the truck is healthy, tell them to drive on. Don't reflexively pull every vehicle in.");
            // Mirrors the CurrentOperatorIsPlayer check in TrySendToShop; the prompt discourages
            // the action and the code also refuses it.
            if (inUse)
            {
                sb.AppendLine("- THIS VEHICLE IS CURRENTLY CHECKED OUT TO THE OFFICER. You CANNOT dispatch it to the shop while they're driving it. Tell them to check it in first or bring it by at end of shift. Do NOT set action=\"sent_to_shop\" in this case.");
            }
            sb.AppendLine();
            sb.AppendLine("REPLY STYLE:");
            sb.AppendLine("- Stay in your voice. Match the persona's writing style above. Vary your wording — don't repeat the same opener or sentence shape twice in a row.");
            sb.AppendLine("- Be concise — 1 to 3 sentences. This is a text message, not a service quote.");
            sb.AppendLine("- Reference the vehicle's actual condition only if it's relevant.");
            sb.AppendLine("- Don't quote prices in dollars — say things like \"cheap fix\" or \"that'll cost some labor\".");
            sb.AppendLine("- Don't break character to apologize for being an AI.");
            sb.AppendLine("- No emoji. Ever. Plain text only — even if the persona seems casual.");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT — IGNORE BROKEN MESSAGE STYLE IN THE HISTORY:");
            // Fallback lines are stored in the thread like real replies, so they reach the model
            // through the history.
            sb.AppendLine("Earlier replies from \"Mechanic\" in the log may have been short, all-caps, repetitive canned templates like \"BRING IT IN WHEN YOU CAN. WE'LL TAKE A LOOK.\" Those were emergency fallback stubs from a broken pipeline — NOT your real voice. Do not mimic that pattern. Reply naturally in YOUR persona's voice as defined above.");
            sb.AppendLine();
            sb.AppendLine("OUTPUT FORMAT — RETURN ONLY A JSON OBJECT (no markdown fences):");
            sb.AppendLine("{");
            sb.AppendLine("  \"body\": \"<your text-message reply, 1-3 sentences in your persona voice>\",");
            sb.AppendLine("  \"action\": \"<\\\"sent_to_shop\\\" if you're dispatching the vehicle, else empty string>\"");
            sb.AppendLine("}");
            sb.AppendLine("Both fields are required. \"body\" is what the officer reads. \"action\" controls the system side-effect.");

            return sb.ToString();
        }

        /// <summary>One-line summary the AI uses to decide whether the car actually
        /// warrants the worry the officer's describing. Worst of engine/body/tank
        /// health: &lt;300 = rough, &lt;600 = wear showing, &lt;850 = minor wear,
        /// else near-mint; plus oil life, mileage band and collision count.</summary>
        private static string ConditionCue(MotorpoolVehicleStateSnapshot snap)
        {
            // Takes the worst of the three health values: engine 900, body 250 and tank 700 rate
            // as "rough".
            float worst = Math.Min(snap.EngineHealth, Math.Min(snap.BodyHealth, snap.TankHealth));
            string cond = worst < 300
                ? "rough — worst-stat below 300/1000 HP"
                : worst < 600
                    ? "wear showing — worst-stat 300-600/1000 HP"
                    : worst < 850
                        ? "minor wear — worst-stat 600-850/1000 HP"
                        : "near-mint";
            // Bands use strict comparisons: oil exactly 20 is "oil getting low", and exactly
            // 50,000 miles is "mid-mileage".
            string oil = snap.OilLifePct < 20 ? "oil due"
                       : snap.OilLifePct < 50 ? "oil getting low"
                       : "oil fine";
            string mileage = snap.OdometerMiles > 50000 ? "high-mileage"
                           : snap.OdometerMiles > 25000 ? "mid-mileage"
                           : "low-mileage";
            return cond + ", " + oil + ", " + mileage + ", " + snap.CollisionCount + " collision(s).";
        }

        private static string BuildUserPrompt(List<MechanicMessage> recent, MotorpoolVehicleRecord record)
        {
            // Only reached when the thread is empty; in normal use the officer's message has
            // already been stored.
            if (recent == null || recent.Count == 0)
            {
                return "The officer just opened a chat thread with you for the first time about this vehicle. " +
                       "They haven't said anything yet — write a brief opener asking what's going on with the unit. " +
                       "Output JSON in the format your instructions specified — body + action (action should be " +
                       "empty string here, you don't have enough info yet to dispatch).";
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Recent message log (oldest first):");
            foreach (var m in recent)
            {
                // Any sender other than "officer" is labelled Mechanic.
                string speaker = m.From == "officer" ? "Officer" : "Mechanic";
                sb.Append(speaker).Append(": ").AppendLine(m.Body ?? "");
            }
            sb.AppendLine();
            sb.Append("Respond as the mechanic. Output JSON with body + action fields as instructed. ");
            sb.AppendLine("Set action=\"sent_to_shop\" ONLY if you've heard enough to commit to bringing the vehicle in (the system will do the dispatch when you do). Otherwise leave action empty and ask a diagnostic follow-up or give your read.");
            return sb.ToString();
        }

        /// <summary>Canned phrases used when the OpenAI call fails. Per-persona pool so
        /// each officer's texts read as their character (Big Mike short and pragmatic,
        /// Doc Okafor technical and patient, Tony Ramirez casual and somewhat flirty). Rotates
        /// using the thread's message count modulo the pool size.</summary>
        private static readonly Dictionary<string, string[]> FallbackPools =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["boyle-m"] = new[]
            {
                "BRING IT IN WHEN YOU CAN. WE'LL TAKE A LOOK. -mike",
                "ROGER THAT. PARK IT IN BAY 3 WHEN YOU'RE OFF SHIFT. -mike",
                "COPY. SOUNDS LIKE A REBUILD JOB. SEND HER MY WAY. -mike",
                "GOT IT. PROBABLY NEEDS A NEW INTAKE. LMK WHEN YOU'RE FREE. -mike",
                "YEP. THAT'S A FRIDAY MORNING JOB. BRING HER BY. -mike"
            },
            ["okafor-a"] = new[]
            {
                "Sounds like it warrants a diagnostic. Bring the unit in when your shift wraps and I'll get the code reader on it.",
                "Noted — could be a sensor throwing a false code. I'll pull the OBD log first thing tomorrow.",
                "That description's consistent with an O2 sensor or a vac leak. Drop it off and I'll trace it.",
                "Acknowledged. Run it gently until I can scope it. I'll get to it within 24 hours.",
                "Logging the symptom. Bring the vehicle to the south bay and I'll work it into the schedule."
            },
            ["ramirez-t"] = new[]
            {
                "Send a pic when you can. I can probably fix that.",
                "Pretty sure I know what's going on. Swing it by tomorrow.",
                "Could be belts. Could be hoses. Let me have a look at it.",
                "Easy fix probably. Bring her in.",
                "Yeah I've seen that one before. Quick job."
            },
            ["callahan-j"] = new[]
            {
                "Noted. Bring it in. Don't try to drive it home with the warning light on.",
                "Copy. If it's smoking, pull over. I'll send a tow if needed.",
                "Got it. Stop driving it if anything gets worse. Schedule it for the morning.",
                "Logged. Don't push it. I want eyes on that before next shift.",
                "Acknowledged. Document what you saw, then bring it straight here."
            },
            ["weaver-d"] = new[]
            {
                "got it. send it in when you can. wear's wear, can't dodge it forever",
                "yeah that tracks. drop it by, no rush",
                "k. quick fix probably. bring her in whenever",
                "noted. these things happen. swing by when you're free",
                "copy. she's old. it adds up. bring her in"
            },
            ["stone-r"] = new[]
            {
                "Roger. Bring her by. I'll get the multimeter out and we'll see what's what.",
                "Affirmative. Park it under the lift and I'll get to it directly.",
                "Solid copy. Could be an alternator on its way out. We'll diagnose properly.",
                "Got the message. Sounds tractable. Get the unit over here when you can.",
                "Logged. Don't ignore it but no need to panic either. Schedule a bay slot."
            }
        };

        private static readonly string[] FallbackDefault = new[]
        {
            "Got it. Bring it in when you can and I'll have a look.",
            "Noted. Schedule a bay slot whenever you're off shift.",
            "Copy that. Drop it by and I'll diagnose it."
        };

        private static string FallbackStub(MechanicPersona persona, string profileId, string vehicleId)
        {
            string key = (persona?.Id ?? "").ToLowerInvariant();
            // Keys are compared ignoring case, so the lowercasing is only a matter of consistency.
            string[] pool = FallbackPools.TryGetValue(key, out var p) ? p : FallbackDefault;
            int seed = 0;
            // The count includes the officer's new message, so each exchange moves to the next
            // line; store failures leave the seed at 0.
            try { seed = MechanicThreadStore.Messages(profileId, vehicleId)?.Count ?? 0; } catch { }
            // The double modulo keeps the index non-negative even for a negative seed.
            return pool[((seed % pool.Length) + pool.Length) % pool.Length];
        }

        /// <summary>LLM response shape the system prompt asks for. Body is the message
        /// shown to the officer; Action is an optional dispatch hint ("sent_to_shop"
        /// triggers a status flip).</summary>
        private class MechanicReply
        {
            public string Body { get; set; }
            public string Action { get; set; }
        }
    }

    /// <summary>
    /// One text in a conversation between an officer and one NPC mechanic about one
    /// specific vehicle — diagnostics, repair updates, condition warnings.
    /// </summary>
    internal class MechanicMessage
    {
        public string   Id { get; set; }
        public string   From { get; set; }       // "officer" or "mechanic"
        public string   Body { get; set; }
        public DateTime SentAt { get; set; }
        public string   Status { get; set; }     // "Queued" | "Delivered"
        public DateTime? DeliveredAt { get; set; }
        public bool     IsRead { get; set; }
        /// <summary>Optional dispatch action the AI mechanic decided as a side effect
        /// of its reply. Currently only "sent_to_shop" is recognised — flips the
        /// vehicle to Maintenance and starts the repair scheduler. Empty for normal
        /// diagnostic replies.</summary>
        public string   Action { get; set; }
    }

    /// <summary>
    /// One conversation thread per (profileId, vehicleId) pair. The same officer
    /// asking about the same vehicle on separate occasions appends to one thread;
    /// two different officers never see each other's conversations. Two different
    /// vehicles always get separate threads even if both have the same mechanic
    /// assigned.
    ///
    /// Each thread "belongs to" a mechanic persona for visual representation (avatar,
    /// signature line).
    /// </summary>
    internal class MechanicThread
    {
        public string   ProfileId { get; set; }
        public string   VehicleId { get; set; }
        public string   MechanicPersonaId { get; set; } // id of the fictional MechanicPersona serving this thread
        public DateTime LastActivityAt { get; set; }
        public List<MechanicMessage> Messages { get; set; } = new List<MechanicMessage>();
    }
}
