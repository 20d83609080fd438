/*
 * Polls LSPDFR every 500 ms on a game fiber for the active pursuit and records each suspect's
 * result (arrested or escaped) in PursuitMemoryStore under a lowercased full-name key. Tick
 * decides each poll whether to adopt a new pursuit, refresh the running one, or settle one that
 * stopped. SnapshotSuspects adds newly seen peds, ClassifyMidPursuit catches deaths and arrests
 * while the chase runs, and CommitFinalOutcomes settles the remaining suspects when it ends.
 * _suspects and _currentPursuit are shared between these steps, and each tracked suspect writes
 * memory at most once through its Committed flag.
 */
using System;
using System.Collections.Generic;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using Rage;

namespace EltaRen.Integration
{
    internal static class PursuitTracker
    {
        /// <summary>
        /// Used both as the sleep between ticks and as the window for the throttled error log in
        /// PollLoop.
        /// </summary>
        private const int PollIntervalMs = 500;

        private static Rage.GameFiber _fiber;
        private static volatile bool _running;

        public static void Start()
        {
            // A second Start while the loop is running returns early, so only one poll fiber
            // exists at a time.
            if (_running) { return; }
            _running = true;
            _fiber = Rage.GameFiber.StartNew(PollLoop, "EltaRen.PursuitTracker");
            Log.Info("PursuitTracker: poll loop started.");
        }

        /// <summary>
        /// Stop does not commit anything first, so suspects still unresolved are dropped. Clearing
        /// PursuitMemoryStore wipes every remembered outcome, not just those from the current
        /// pursuit. The fiber ends on its next check of _running.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            _fiber = null;
            lock (_stateLock)
            {
                _suspects.Clear();
                _currentPursuit = null;
            }
            PursuitMemoryStore.Clear();
            Log.Info("PursuitTracker: stopped + memory cleared.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Logs only when the tick falls in a 500 ms slice of each 10 s cycle. For
                    // example, a TickCount of 120300 gives 300 and logs, while 120800 gives 800
                    // and stays silent. A fault that repeats every tick is therefore logged about
                    // once every ten seconds.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                    {
                        Log.Warn($"PursuitTracker.Tick: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                // A failed sleep is ignored, so the loop keeps going until _running is cleared.
                try { Rage.GameFiber.Sleep(PollIntervalMs); } catch { }
            }
        }

        // Polls the active pursuit. A newly running pursuit replaces a finished one
        // (committing the old one's outcomes first); while the tracked pursuit runs,
        // its suspects are snapshotted and classified; once it stops running, the
        // final outcomes are committed.
        private static void Tick()
        {
            // Any API failure counts as no active pursuit for this tick.
            LHandle active = null;
            try { active = Functions.GetActivePursuit(); }
            catch { active = null; }

            bool activeRunning = false;
            if (active != null)
            {
                try { activeRunning = Functions.IsPursuitStillRunning(active); }
                catch { activeRunning = false; }
            }

            bool currentRunning = false;
            if (_currentPursuit != null)
            {
                try { currentRunning = Functions.IsPursuitStillRunning(_currentPursuit); }
                catch { currentRunning = false; }
            }

            // A running pursuit appeared while the tracked one is absent or finished. The old
            // pursuit's suspects are committed first, with unarrested living ones counted as
            // Escaped, before the state is replaced.
            if (activeRunning && !currentRunning)
            {
                if (_currentPursuit != null)
                {
                    Log.Info("PursuitTracker: prior pursuit ended — committing outcomes first.");
                    CommitFinalOutcomes(true);
                }
                lock (_stateLock)
                {
                    _suspects.Clear();
                    _currentPursuit = active;
                }
                Log.Info("PursuitTracker: NEW pursuit detected — snapshotting suspects.");
                SnapshotSuspects(active);
                ClassifyMidPursuit();
                return;
            }

            // Runs every tick while the chase continues, so peds that join later or whose persona
            // loads late are picked up.
            if (currentRunning)
            {
                SnapshotSuspects(_currentPursuit);
                ClassifyMidPursuit();
                return;
            }

            // Nothing is running but a pursuit is still tracked, so it is settled and forgotten.
            // With no pursuit tracked and none running, Tick does nothing.
            if (!activeRunning && _currentPursuit != null)
            {
                Log.Info("PursuitTracker: pursuit ended — running final outcome classification.");
                CommitFinalOutcomes(true);
                lock (_stateLock)
                {
                    _suspects.Clear();
                    _currentPursuit = null;
                }
            }
        }

        /// <summary>
        /// Snapshot the peds PR says are under pursuit. Only NEW handles get
        /// added — existing entries are left alone so we never overwrite
        /// an Apprehended/Escaped status that the outcome logic already
        /// assigned. Re-called every tick, but after the first tick for
        /// a given pursuit it's essentially a no-op (everything cached).
        /// </summary>
        private static void SnapshotSuspects(LHandle pursuit)
        {
            Ped[] peds;
            try { peds = Functions.GetPursuitPeds(pursuit); }
            catch (Exception ex)
            {
                Log.Warn("PursuitTracker: GetPursuitPeds threw — " + ex.Message);
                return;
            }
            if (peds == null)
            {
                return;
            }

            // Skip the player themselves if PR happens to include the cop.
            Ped localPlayer = null;
            // Used to skip the player's own ped in case it appears in the pursuit list.
            try { localPlayer = Game.LocalPlayer.Character; }
            catch { }

            foreach (var ped in peds)
            {
                if (ped == null) { continue; }
                try { if (!ped.Exists()) { continue; } } catch { continue; }
                if (localPlayer != null && ped == localPlayer) { continue; }

                uint handle;
                // The numeric handle is the _suspects key and is later turned back into a ped with
                // GetEntityByHandle.
                try { handle = ped.Handle.Value; }
                catch { continue; }

                // Already tracked handles are skipped; untracked ones (including
                // peds whose Persona wasn't available yet) are resolved again.
                lock (_stateLock)
                {
                    if (_suspects.ContainsKey(handle))
                    {
                        continue;
                    }
                }

                object persona = null;
                try { persona = Functions.GetPersonaForPed(ped); }
                catch (Exception ex)
                {
                    Log.Warn($"PursuitTracker: GetPersonaForPed threw for handle 0x{handle:X} — {ex.Message}");
                    continue;
                }
                if (persona == null)
                {
                    // Persona may attach on a future tick. We don't add to
                    // _suspects yet — the next tick will retry GetPersonaForPed.
                    continue;
                }

                string fullName = null;
                try
                {
                    // FullName is read by reflection, so any persona object with a string FullName
                    // property works. A missing property, a non-string value or a blank name skips
                    // the ped, and it is tried again on the next tick.
                    var nameProp = persona.GetType().GetProperty("FullName");
                    if (nameProp != null)
                    {
                        fullName = nameProp.GetValue(persona, null) as string;
                    }
                }
                catch { fullName = null; }
                if (string.IsNullOrWhiteSpace(fullName)) { continue; }

                PursuitRole role = DetermineRole(ped);
                // PersonaKey is built the same way PursuitMemoryStore.Get builds its lookup key:
                // trimmed and lowercased.
                var suspect = new TrackedSuspect
                {
                    Handle = handle,
                    FullName = fullName,
                    PersonaKey = fullName.Trim().ToLowerInvariant(),
                    Role = role,
                    Status = SuspectStatus.Active,
                    Committed = false
                };
                lock (_stateLock)
                {
                    _suspects[handle] = suspect;
                }
                Log.Info($"PursuitTracker: tracking pursuit suspect '{fullName}' as {role}.");
            }
        }

        /// <summary>
        /// Returns Driver when the ped is in the vehicle's driver seat and Passenger for any other
        /// seat. A ped on foot, or any exception, also defaults to Driver.
        /// </summary>
        private static PursuitRole DetermineRole(Ped ped)
        {
            try
            {
                if (ped.IsInAnyVehicle(false))
                {
                    Vehicle veh = ped.CurrentVehicle;
                    if (veh != null && veh.Exists() && veh.Driver == ped)
                    {
                        return PursuitRole.Driver;
                    }
                    return PursuitRole.Passenger;
                }
            }
            catch { }
            return PursuitRole.Driver;
        }

        // ===== Outcome classification =============================================

        private static void ClassifyMidPursuit()
        {
            List<TrackedSuspect> snapshot;
            lock (_stateLock)
            {
                // The values are copied under the lock, and game calls run outside it. The
                // TrackedSuspect objects are shared, so setting Status here changes the entries in
                // _suspects.
                snapshot = new List<TrackedSuspect>(_suspects.Values);
            }
            foreach (var s in snapshot)
            {
                // Only Active suspects are checked, so a suspect already marked Dead or
                // Apprehended keeps that status.
                if (s.Status != SuspectStatus.Active) { continue; }

                Ped ped = null;
                try { ped = Rage.World.GetEntityByHandle<Ped>((PoolHandle)s.Handle); }
                catch { ped = null; }

                bool alive = false;
                bool exists = false;
                if (ped != null) { try { exists = ped.Exists(); } catch { exists = false; } }
                if (exists) { try { alive = ped.IsAlive; } catch { alive = false; } }

                // A ped that no longer exists is marked Dead just like a killed one. Dead suspects
                // never get a memory entry.
                if (!exists || !alive)
                {
                    s.Status = SuspectStatus.Dead;
                    continue;
                }

                // Commit Apprehended mid-pursuit as soon as the ped is arrested.
                // The per-suspect committed flag prevents duplicate commits.
                bool arrested = false;
                try { arrested = Functions.IsPedArrested(ped); }
                catch { arrested = false; }
                if (arrested)
                {
                    s.Status = SuspectStatus.Apprehended;
                    CommitMemory(s);
                }
            }
        }

        /// <summary>
        /// Both callers pass true. With false, living suspects who were not arrested would stay
        /// uncommitted.
        /// </summary>
        private static void CommitFinalOutcomes(bool isPursuitOver)
        {
            List<TrackedSuspect> snapshot;
            lock (_stateLock)
            {
                snapshot = new List<TrackedSuspect>(_suspects.Values);
            }
            foreach (var s in snapshot)
            {
                // Suspects committed as Apprehended mid-pursuit are skipped, and so are those
                // already Dead. Active ones get a final check here.
                if (s.Committed) { continue; }
                if (s.Status == SuspectStatus.Dead) { continue; }

                Ped ped = null;
                try { ped = Rage.World.GetEntityByHandle<Ped>((PoolHandle)s.Handle); }
                catch { ped = null; }

                bool alive = false;
                bool exists = false;
                if (ped != null) { try { exists = ped.Exists(); } catch { exists = false; } }
                if (exists)      { try { alive = ped.IsAlive;   } catch { alive = false; } }

                if (!exists || !alive)
                {
                    s.Status = SuspectStatus.Dead;
                    continue;
                }

                bool arrested = false;
                try { arrested = Functions.IsPedArrested(ped); }
                catch { arrested = false; }

                if (arrested)
                {
                    s.Status = SuspectStatus.Apprehended;
                    CommitMemory(s);
                    continue;
                }

                // Example: a suspect who is alive, still exists and is not arrested when the
                // pursuit stops is stored as Escaped.
                if (isPursuitOver)
                {
                    s.Status = SuspectStatus.Escaped;
                    CommitMemory(s);
                }
            }
        }

        /// <summary>
        /// Only Apprehended and Escaped map to an outcome. Active or Dead returns without writing,
        /// and Committed stays false.
        /// </summary>
        private static void CommitMemory(TrackedSuspect s)
        {
            if (s.Committed) { return; }

            PursuitOutcome outcome;
            switch (s.Status)
            {
                case SuspectStatus.Apprehended: outcome = PursuitOutcome.Apprehended; break;
                case SuspectStatus.Escaped:     outcome = PursuitOutcome.Escaped; break;
                default:                        return;
            }

            PursuitMemoryStore.Set(new PursuitMemory
            {
                PersonaKey = s.PersonaKey,
                FullName = s.FullName,
                Role = s.Role,
                Outcome = outcome,
                EndedAtUtc = DateTime.UtcNow
            });
            // Committed is set only after the store write, which also raises MemoryChanged.
            s.Committed = true;
            Log.Info($"PursuitTracker: memory committed for '{s.FullName}' ({s.Role}, {outcome}).");
        }

        /// <summary>
        /// Guards _suspects and _currentPursuit whenever they are cleared or replaced. Tick reads
        /// _currentPursuit outside this lock.
        /// </summary>
        private static readonly object _stateLock = new object();
        private static readonly Dictionary<uint, TrackedSuspect> _suspects = new Dictionary<uint, TrackedSuspect>();
        private static LHandle _currentPursuit;

        /// <summary>
        /// One mutable entry per pursued ped, kept until the pursuit is settled or the tracker
        /// stops.
        /// </summary>
        private class TrackedSuspect
        {
            public uint Handle;
            public string FullName;
            public string PersonaKey;
            public PursuitRole Role;
            public SuspectStatus Status;
            public bool Committed;
        }

        /// <summary>
        /// Every suspect starts as Active, and classification moves it to one of the other three
        /// states.
        /// </summary>
        private enum SuspectStatus
        {
            Active,
            Apprehended,
            Escaped,
            Dead
        }
    }
}
