using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using Rage;

// References:
//   PolicingRedefined — PedAPI + EResistanceAction / EPedMood
//     PedAPI.SetPedResistanceChance(ped, chanceInt)              // 0 = always comply
//     PedAPI.SetPedResistanceAction(ped, action)                 // override PR's per-ped
//                                                                // resistance roll
//     PedAPI.SetKeepResistanceAction(ped, true) / false          // pin the override in
//                                                                // place across PR's Tick
//     PedAPI.SetPedMood(ped, EPedMood.Cooperative)               // show cooperative
//                                                                // speech/animations
//
// What NPCAI gives us: NpcaiInterop.ReadMood(ped) → string, e.g. "agreeable",
// "cooperative", "compliant", "obstinate", "belligerent", "fleeing", etc.

namespace EltaRen.Integration
{
    /// <summary>
    /// This class polls NPCAI moods of peds near the player and maps each mood to a PR resistance
    /// override. It tracks per-ped state so that pushes happen only on change or on re-arm.
    /// </summary>
    internal static class NpcaiComplianceBridge
    {
        private const int PollIntervalMs = 200;
        private const int ReaffirmIntervalMs = 3000;  // long enough that participant
                                                      // re-keying doesn't fire every
                                                      // poll once a stance is set

        // How close a ped needs to be to the player for us to read their NPCAI
        // mood and push a PR override. Outside this radius the per-ped breadcrumb
        // ages out — ped returns to PR's normal resistance roll and NPCAI's mood
        // doesn't bleed into a person who never stood in front of the officer.
        private const float NearbyRadius = 8f;

        private static GameFiber? _fiber;
        private static volatile bool _running;
        private static volatile bool _prAvailable;

        // Per-ped tracking: last observed mood + last PR push state. Keyed by the
        // ped's pool handle; entries get reaped once the ped is no longer seen
        // within range.
        private sealed class PedState
        {
            public string LastMood = "";
            public ComplianceStance Stance = ComplianceStance.Untouched;
            public int LastPushTick;     // Environment.TickCount when we last
                                          // wrote PR's per-ped override —
                                          // used to re-arm periodically in
                                          // case something else reset it
        }

        /// <summary>
        /// Untouched means no override from this bridge is active for the ped.
        /// </summary>
        private enum ComplianceStance
        {
            Untouched = 0,    // bridge has never written anything for this ped —
                              // we don't release on every tick (would fight
                              // KeepResistanceAction grants from NPCAS or any
                              // other co-tenant); revert just means "no push
                              // active, leave PR alone"
            Comply,          // mood is benign → comply hard
            Uncooperative,   // mood is obstinate → refuse to cooperate
            Attack,          // mood is hostile → push attack
            Flee             // mood is fearful → push flee
        }

        /// <summary>
        /// This is shared between the poll fiber and its helpers. Always access it under _lock.
        /// </summary>
        private static readonly Dictionary<uint, PedState> _state = new Dictionary<uint, PedState>();
        private static readonly object _lock = new object();

        // Diagnostic — once per session log every distinct mood string we see that
        // didn't map to any compliance stance. Speeds up tuning the mood→stance
        // switch when an operator's NPCAI install reports unfamiliar mood words.
        private static readonly HashSet<string> _seenUnmappedMoods =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Start the compliance bridge fiber. Safe to call multiple times — no-op if
        /// already running. Bridge self-disables at runtime if Policing Redefined
        /// isn't loaded; calling Start() without PR present is harmless.
        /// </summary>
        public static void Start()
        {
            // A second Start while running does nothing, so only one poll fiber exists at a time.
            if (_running) return;
            // Availability is probed once per Start. If PR is absent, _running stays false and a
            // later Start probes again.
            _prAvailable = ProbePrAvailability();
            if (!_prAvailable)
            {
                Log.Info("NpcaiComplianceBridge: Policing Redefined not detected — bridge will idle.");
                return;
            }
            _running = true;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.NpcaiComplianceBridge");
            Log.Info("NpcaiComplianceBridge: started (NPCAI mood → PR resistance).");
        }

        public static void Stop()
        {
            // The loop sees the cleared flag only after its current sleep, so up to one more tick
            // may run after Stop returns. Overrides already pushed are not released here.
            _running = false;
            _fiber = null;
            Log.Info("NpcaiComplianceBridge: stopped.");
        }

        // ===================================================================
        // Main loop
        // ===================================================================

        private static void PollLoop()
        {
            while (_running)
            {
                try
                {
                    Tick();
                }
                catch (Exception ex)
                {
                    // The warning is logged only when the tick count falls in the first 200 ms of
                    // each 10 s window. That limits output to about one warning per window, and
                    // failures outside that slice go unlogged.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                        Log.Warn("NpcaiComplianceBridge.Tick: " + ex.GetType().Name + ": " + ex.Message);
                }

                // Sleeping yields the fiber to the game. An exception here is swallowed so that
                // the loop can re-check _running.
                try { GameFiber.Sleep(PollIntervalMs); }
                catch { /* fiber shutting down */ }
            }
        }

        private static void Tick()
        {
            // This guards against Tick running after PR was found unavailable.
            if (!_prAvailable) return;
            // Skip the tick while NPCAI isn't available.
            try { if (!NpcaiInterop.IsAvailable) return; }
            catch { /* NPCAI being mid-shutdown shouldn't kill our fiber */ return; }

            // Scope is the peds within NearbyRadius of the officer. Mood is an in-the-
            // moment encounter signal; a ped three blocks away isn't part of
            // this stop and shouldn't inherit a stance they didn't earn.
            Ped? player = null;
            try { player = Game.LocalPlayer?.Character; } catch { }
            if (player == null) return;
            try { if (!player.Exists()) return; } catch { return; }

            Vector3 center;
            try { center = player.Position; } catch { return; }

            Ped[] nearby;
            HashSet<uint> seenThisTick;
            List<uint> deadHandles;
            try
            {
                // The player ped is excluded, so the officer never receives a stance.
                var entities = World.GetEntities(center, NearbyRadius, GetEntitiesFlags.ConsiderHumanPeds | GetEntitiesFlags.ExcludePlayerPed);
                if (entities == null) return;

                var filtered = new List<Ped>(entities.Length);
                foreach (var e in entities)
                {
                    if (!(e is Ped p)) continue;
                    // Exists and IsDead are each wrapped, so one bad entity is skipped instead of
                    // aborting the whole scan.
                    bool liveCheck; try { liveCheck = p.Exists(); } catch { liveCheck = false; }
                    if (!liveCheck) continue;
                    try { if (p.IsDead) continue; } catch { continue; }
                    filtered.Add(p);
                }
                nearby = filtered.ToArray();
            }
            catch { return; }

            seenThisTick = new HashSet<uint>();

            foreach (var ped in nearby)
            {
                try
                {
                    // The pool handle is the _state key. It is also how reaped peds are looked up
                    // again for release.
                    uint handle = ped.Handle.Value;
                    seenThisTick.Add(handle);
                    ApplyMoodToPed(ped, handle);
                }
                catch (Exception ex)
                {
                    // A failure on one ped is logged and the remaining peds are still processed.
                    // The ped stays in seenThisTick, so its state is kept.
                    Log.Warn("ApplyMoodToPed failed: " + ex.Message);
                }
            }

            // Reap state entries for peds that haven't been seen this tick — they
            // left range, died, or got deleted. When a reaped ped had a live PR
            // override, drop the keep flag so PR's own resistance roll resumes
            // for future encounters with that ped.
            lock (_lock)
            {
                deadHandles = new List<uint>();
                foreach (var kv in _state)
                {
                    // Any tracked handle not seen within NearbyRadius this tick is reaped,
                    // including peds that died, since dead peds were filtered out of nearby.
                    if (!seenThisTick.Contains(kv.Key)) deadHandles.Add(kv.Key);
                }
                foreach (var h in deadHandles) _state.Remove(h);
            }
            foreach (var h in deadHandles)
            {
                ReleaseOverrideByHandle(h);
            }
        }

        // ===================================================================
        // Mood → compliance push
        // ===================================================================

        private static void ApplyMoodToPed(Ped ped, uint handle)
        {
            string? mood = NpcaiInterop.ReadMood(ped);
            // An empty or null mood leaves the ped's state and any active override as they are.
            // The ped was already added to seenThisTick, so its entry is not reaped either.
            if (string.IsNullOrEmpty(mood)) return;

            // Normalise for matching. We keep the match-set explicit rather than
            // doing substring matching — substring matching makes ambiguous mood
            // strings like "stressed_agreeable" classify surprisingly every time.
            string norm = mood.Trim().ToLowerInvariant();
            ComplianceStance next;
            switch (norm)
            {
                case "cooperative":
                case "compliant":
                case "agreeable":
                case "remorseful":
                case "submissive":
                case "polite":
                case "calm":
                case "helpful":
                    next = ComplianceStance.Comply;
                    break;

                case "obstinate":
                case "defiant":
                case "uncooperative":
                case "stubborn":
                    next = ComplianceStance.Uncooperative;
                    break;

                case "belligerent":
                case "combative":
                case "aggressive":
                case "hostile":
                case "violent":
                    next = ComplianceStance.Attack;
                    break;

                case "terrified":
                case "scared":
                case "fleeing":
                case "panicked":
                    next = ComplianceStance.Flee;
                    break;

                default:
                    // Any mood we don't recognise = "stay out of the way": reset
                    // any prior push AND record this mood in the debug log so the
                    // operator can add it back to the match set if it should have
                    // hit PR. Wild "neutral" / "intoxicated" / "concerned" moods
                    // trip this path cleanly without spamming.
                    next = ComplianceStance.Untouched;
                    break;
            }

            // Observability: record any unrecognised mood once per session so the
            // operator can see what NPCAI is reporting and decide whether to add a
            // new arm to the switch above.
            if (next == ComplianceStance.Untouched && !_seenUnmappedMoods.Contains(norm))
            {
                lock (_seenUnmappedMoods)
                {
                    if (_seenUnmappedMoods.Add(norm))
                        Log.Info("NpcaiCompliance: observed NPCAI mood='" + norm + "' that " +
                                   "doesn't map to any compliance stance — PR's own resistance roll " +
                                   "will run. Add to the switch if this should map to Comply / " +
                                   "Uncooperative / Attack / Flee.");
                }
            }

            // Dedupe: only push on stance change OR periodic re-arm. Without the
            // throttle we'd re-call SetKeepResistanceAction every 200 ms even when
            // nothing has moved, which fights whichever co-resident writer last
            // ran (NPCAS, PR mission contact, etc.).
            int now = Environment.TickCount;
            PedState ps;
            bool stanceChanged;
            ComplianceStance oldStance;
            int sinceLastPush;

            lock (_lock)
            {
                if (!_state.TryGetValue(handle, out ps))
                {
                    // A new entry starts Untouched with LastMood already set to the current mood.
                    // So a first sighting with an unmapped mood changes nothing and pushes
                    // nothing, while a first sighting with a mapped mood counts as a stance change
                    // and pushes.
                    ps = new PedState { LastMood = norm, Stance = ComplianceStance.Untouched, LastPushTick = 0 };
                    _state[handle] = ps;
                }
                oldStance = ps.Stance;
                bool moodChanged  = !string.Equals(ps.LastMood, norm, StringComparison.OrdinalIgnoreCase);
                // LastPushTick of 0 on a new entry never triggers a re-arm by itself, because
                // periodicRe also requires a non-Untouched stance.
                sinceLastPush = now - ps.LastPushTick;
                // Re-arm applies only to peds with an active push. With a push at tick 10000, the
                // re-arm fires at tick 13000 or later, about every 15 polls of 200 ms. The int
                // subtraction stays correct across Environment.TickCount wrapping negative.
                bool periodicRe  = ps.Stance != ComplianceStance.Untouched &&
                                   sinceLastPush >= ReaffirmIntervalMs;

                // A push happens on a stance change, on any change of mood word, or on the
                // periodic re-arm. For example, "calm" to "polite" keeps Comply but still re-sends
                // the PR override; only the logging below is skipped.
                stanceChanged = next != ps.Stance || moodChanged || periodicRe;
                if (stanceChanged)
                {
                    ps.LastMood = norm;
                    ps.Stance = next;
                    ps.LastPushTick = now;
                }
            }

            if (!stanceChanged) return;

            // When releasing (Untouched), only log and release if a push was
            // actually active for this ped.
            if (next == ComplianceStance.Untouched)
            {
                // Release runs only when this bridge had set the keep flag. It never clears a flag
                // another writer set on a ped the bridge never pushed.
                if (oldStance != ComplianceStance.Untouched)
                {
                    LogTransition(ped, oldStance, next, norm);
                    ReleaseKeepFlag(ped);
                }
                return;
            }

            // Logging and the record note happen only on a real stance flip. Re-arms and
            // same-stance mood changes re-push silently.
            if (oldStance != next)
            {
                LogTransition(ped, oldStance, next, norm);

                // The stance actually changed — note it on the ped's record.
                try { LogStanceTransitionToRecord(ped, next, norm); }
                catch (Exception ex) { Log.Info("NpcaiCompliance: record-write threw — " + ex.Message); }
            }

            // Untouched already returned above, so every remaining stance has an actuator here.
            switch (next)
            {
                case ComplianceStance.Comply:
                    ForceComply(ped);
                    break;
                case ComplianceStance.Uncooperative:
                    ForceResistance(ped, PolicingRedefined.Interaction.Modules.Resistance.EResistanceAction.Uncooperative);
                    break;
                case ComplianceStance.Attack:
                    ForceResistance(ped, PolicingRedefined.Interaction.Modules.Resistance.EResistanceAction.Attack);
                    break;
                case ComplianceStance.Flee:
                    ForceResistance(ped, PolicingRedefined.Interaction.Modules.Resistance.EResistanceAction.Flee);
                    break;
            }
        }

        /// <summary>
        /// Persist a stance-transition to the ped's record. Called from the
        /// bridge poll loop when NPCAI's mood bucket actually flips. Does nothing
        /// when the ped has no record yet.
        /// </summary>
        private static void LogStanceTransitionToRecord(Rage.Ped ped, ComplianceStance target, string mood)
        {
            var rec = EltaRen.Data.RecordsStore.FindByPed(ped);
            // A transition for a ped without a record is not noted anywhere except the bridge log.
            if (rec == null) return;   // no record for this ped

            switch (target)
            {
                case ComplianceStance.Comply:
                    rec.NoteInteraction("agreed_to_cooperate", "agreed to cooperate (mood: " + mood + ")");
                    break;
                case ComplianceStance.Uncooperative:
                    rec.NoteInteraction("refused_cooperation", "refused to cooperate with the officer's orders");
                    break;
                case ComplianceStance.Flee:
                    rec.NoteInteraction("intended_to_flee", "panicked / tried to flee from the officer");
                    break;
                case ComplianceStance.Attack:
                    rec.NoteInteraction("turned_aggressive", "became hostile / aggressive toward the officer");
                    break;
            }

            // Re-push the dossier to NPCAI so it reads the same updated record.
            try { NpcaiContextPusher.PushPedRecord(ped, rec, "Engagement", force: true); }
            catch (Exception ex) { Log.Info("NpcaiCompliance: dossier re-push after transition threw — " + ex.Message); }
        }

        private static void LogTransition(Ped ped, ComplianceStance from, ComplianceStance to, string mood)
        {
            string name = "ped";
            try
            {
                // The log falls back to "ped" when LSPDFR has no persona or the lookup throws.
                var persona = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped);
                if (persona != null && !string.IsNullOrEmpty(persona.FullName)) name = persona.FullName;
            }
            catch { }
            Log.Info($"NpcaiCompliance: {name} mood='{mood}' — PR stance {from} → {to}.");
        }

        // ===================================================================
        // PR-side actuators
        // ===================================================================

        private static void ForceComply(Ped ped)
        {
            try
            {
                // A chance of 0 together with action None and the keep flag pins the ped to
                // compliance across PR's own rolls.
                PolicingRedefined.API.PedAPI.SetPedResistanceChance(ped, 0);  // never resist
                PolicingRedefined.API.PedAPI.SetPedResistanceAction(ped, PolicingRedefined.Interaction.Modules.Resistance.EResistanceAction.None);
                PolicingRedefined.API.PedAPI.SetKeepResistanceAction(ped, true);
                // Also push mood so PR's PedMood system matches; without this the
                // ped may look disgruntled in the animation layer even though PR's
                // resistance roll is locked to compliant.
                PolicingRedefined.API.PedAPI.SetPedMood(ped, PolicingRedefined.Interaction.Assets.PedAttributes.EPedMood.Cooperative);
            }
            catch (Exception ex)
            {
                Log.Warn("ForceComply PR push failed: " + ex.Message);
            }
        }

        private static void ForceResistance(Ped ped, PolicingRedefined.Interaction.Modules.Resistance.EResistanceAction action)
        {
            try
            {
                // Only the action is overridden here. Any resistance chance set by an earlier
                // Comply push is left as it was.
                PolicingRedefined.API.PedAPI.SetPedResistanceAction(ped, action);
                PolicingRedefined.API.PedAPI.SetKeepResistanceAction(ped, true);
            }
            catch (Exception ex)
            {
                Log.Warn("ForceResistance PR push failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Best-effort release of the keep-action flag by handle. Used when a
        /// tracked ped falls out of our nearby-ped filter. This is a no-op when
        /// the entity no longer exists (which it usually doesn't, since we're
        /// cleaning up after the ped left range or died).
        /// </summary>
        private static void ReleaseOverrideByHandle(uint handle)
        {
            try
            {
                // If the handle no longer resolves to a live ped, nothing is released.
                var ped = Rage.World.GetEntityByHandle<Rage.Ped>((Rage.PoolHandle)handle);
                if (ped == null) return;
                bool ok; try { ok = ped.Exists(); } catch { ok = false; }
                if (!ok) return;
                ReleaseKeepFlag(ped);
            }
            catch { /* ped is gone — fine */ }
        }

        private static void ReleaseKeepFlag(Ped ped)
        {
            try { PolicingRedefined.API.PedAPI.SetKeepResistanceAction(ped, false); }
            catch (Exception ex) { Log.Warn("ReleaseKeepFlag PR push failed: " + ex.Message); }
        }

        private static bool ProbePrAvailability()
        {
            try
            {
                // Touching the type forces typeload; cheap sanity check that
                // PedAPI exists in the runtime assembly set.
                var _ = typeof(PolicingRedefined.API.PedAPI).Assembly.FullName;
                return true;
            }
            catch (Exception ex)
            {
                Log.Info("NpcaiComplianceBridge: PR probe failed — " + ex.Message);
                return false;
            }
        }
    }
}
