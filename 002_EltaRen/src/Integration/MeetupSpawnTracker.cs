/*
 * Runs a background fiber that polls the active meetups from MeetupStore every 2.5 s. On each poll
 * it applies status changes driven by time and by the player's distance, and it spawns, holds and
 * removes a persistent ped with a named blip for each meetup. Spawned peds live in a shared
 * dictionary keyed by meetup id, which Tick, ProcessMeetup, MarkEngaged and Uninstall all read or
 * change. Tick also despawns entries whose meetup is gone or Cancelled, Met, Missed or Declined.
 * MarkEngaged is public and is also triggered when the player reaches the ped; it stores the ped's
 * appearance so later spawns for the same identity can reuse it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using LSPD_First_Response.Engine.Scripting.Entities;
using EltaRen.Core;
using EltaRen.Data;
using Rage;
using Rage.Native;

namespace EltaRen.Integration
{
    // Spawns + tracks ScheduledMeetup peds near the player to play out
    // the scenario:
    //
    //   Pending  → ped hasn't spawned yet; follow-up text after 10 min,
    //              Missed once the 30 min window elapses
    //   Arrived  → within 300m: spawn near landmark, blip, stand still
    //   Engaged  → player within 3.5m; resolves to Met after 25 min
    internal static class MeetupSpawnTracker
    {
        /// <summary>
        /// Every threshold below is checked only once per poll, so a transition can happen up to
        /// 2.5 s after its exact moment.
        /// </summary>
        private const int PollIntervalMs = 2500;
        private const float SpawnRadius = 300f;
        /// <summary>
        /// Larger than SpawnRadius so a player hovering near 300 m doesn't make the ped spawn and
        /// despawn on alternate polls. Between 300 and 450 m an existing ped is kept but no new one
        /// is spawned.
        /// </summary>
        private const float DespawnRadius = 450f;
        private const float InteractRadius = 3.5f;
        /// <summary>
        /// Measured from ScheduledFor: a meetup still Pending 30 minutes after its scheduled time
        /// becomes Missed.
        /// </summary>
        private const int MissWindowMin = 30;
        /// <summary>
        /// Measured from EngagedAt: Engaged resolves to Met 25 minutes later, wherever the player
        /// is.
        /// </summary>
        private const int EngagedTimeoutMin = 25;
        /// <summary>
        /// Measured from ScheduledFor, so the follow-up text can only go out between 10 and 30
        /// minutes past the scheduled time.
        /// </summary>
        private const int FollowUpAfterMin = 10;

        private static GameFiber _fiber;
        private static volatile bool _running;
        /// <summary>
        /// Keyed by meetup Id, with at most one tracked spawn per meetup. Removing an entry alone
        /// leaves the ped and blip in the world, so removal paths for live peds call DespawnTracked
        /// first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TrackedSpawn> _spawns
            = new ConcurrentDictionary<string, TrackedSpawn>();

        // Meetup peds without a captured appearance use a gender-matched civilian roster.
        private static readonly string[] MaleModels =
        {
            "a_m_y_business_03", "a_m_y_business_01", "a_m_m_business_01",
            "a_m_m_genfat_02", "a_m_y_skater_01"
        };
        private static readonly string[] FemaleModels =
        {
            "a_f_y_business_01", "a_f_y_vinewood_01", "a_f_m_beach_01",
            "a_f_m_business_02", "a_f_y_hipster_01"
        };

        private class TrackedSpawn
        {
            public string MeetupId;
            public Ped Ped;
            public Blip Blip;
            public DateTime SpawnedAt;
            // Tick of the last stand-still task; the loop re-issues it
            // every 6 s so the ped keeps waiting on-site.
            public int LastTaskTick;
        }

        /// <summary>
        /// Guarded by _running so a second call doesn't start a second polling fiber.
        /// </summary>
        public static void Install()
        {
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(Loop, "EltaRen.MeetupSpawnTracker");
            Log.Info("MeetupSpawnTracker: installed.");
        }

        /// <summary>
        /// Clearing _running lets Loop leave its while loop at its next check; tracked peds and
        /// blips are deleted here so no persistent peds stay behind.
        /// </summary>
        public static void Uninstall()
        {
            if (!_running) return;
            _running = false;
            _fiber = null;
            foreach (var kv in _spawns) DespawnTracked(kv.Value);
            _spawns.Clear();
            Log.Info("MeetupSpawnTracker: uninstalled.");
        }

        /// <summary>
        /// Each delete has its own try, so a failing blip delete still lets the ped be deleted; the
        /// meetup record is not touched.
        /// </summary>
        private static void DespawnTracked(TrackedSpawn t)
        {
            if (t == null) return;
            try { if (t.Blip != null && t.Blip.Exists()) t.Blip.Delete(); } catch { }
            try { if (t.Ped != null && t.Ped.Exists()) t.Ped.Delete(); } catch { }
        }

        // Synchronous lookup of the active ScheduledMeetup for an identity.
        public static ScheduledMeetup ActiveMeetupForIdentity(string identityKey)
        {
            // The identity match is case-insensitive and returns the first active meetup; a store
            // failure reads as null, the same as no match.
            if (string.IsNullOrEmpty(identityKey)) return null;
            try
            {
                return MeetupStore.AllActive()
                    .FirstOrDefault(m => string.Equals(m.PedIdentityKey, identityKey, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        // Marks the identity's active meetup Engaged and captures the
        // spawned ped's live appearance for reuse on future peds of this
        // identity.
        public static void MarkEngaged(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return;
            try
            {
                var m = MeetupStore.AllActive()
                    .FirstOrDefault(x => string.Equals(x.PedIdentityKey, identityKey, StringComparison.OrdinalIgnoreCase));
                if (m == null) return;
                // Status and EngagedAt are set only on the first call, so repeated calls while the
                // player stands by the ped don't push back the 25-minute Met timeout.
                if (m.Status != "Engaged")
                {
                    MeetupStore.Update(m.Id, row =>
                    {
                        row.Status = "Engaged";
                        row.EngagedAt = DateTime.Now;
                    });
                    Log.Info($"MeetupSpawnTracker: meetup '{m.PedFullName}' marked Engaged.");
                }

                // Only captures once per identity.
                if (CapturedPedAppearanceStore.Get(identityKey) == null
                    && _spawns.TryGetValue(m.Id, out var spawnEntry))
                {
                    // The ped is found through _spawns by meetup Id, so a capture only happens
                    // while this tracker holds a live spawn for that meetup.
                    var ped = spawnEntry?.Ped;
                    if (ped != null && ped.Exists())
                        CapturedPedAppearanceStore.CaptureAndStore(ped, identityKey);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"MeetupSpawnTracker.MarkEngaged threw — {ex.Message}");
            }
        }

        private static void Loop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Throttles the warning to polls where TickCount mod 10000 is below 2500. For
                    // example, a TickCount of 123400 gives 3400, so that failure is not logged.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                        Log.Warn($"MeetupSpawnTracker.Tick: {ex.GetType().Name}: {ex.Message}");
                }
                // Sleeping between polls yields the fiber back to the game.
                try { GameFiber.Sleep(PollIntervalMs); }
                catch { }
            }
        }

        private static void Tick()
        {
            Vector3 playerPos;
            try
            {
                var player = Game.LocalPlayer?.Character;
                // Without a player character there is nothing to measure against, so the whole
                // poll is skipped, cleanup included.
                if (player == null || !player.Exists()) return;
                playerPos = player.Position;
            }
            catch { return; }

            var now = DateTime.Now;
            // Each meetup runs under its own try, so one failing meetup doesn't stop the others
            // from being processed.
            foreach (var m in MeetupStore.AllActive())
            {
                try { ProcessMeetup(m, playerPos, now); }
                catch (Exception ex)
                {
                    Log.Warn($"MeetupSpawnTracker.ProcessMeetup({m.Id}): {ex.GetType().Name}: {ex.Message}");
                }
            }

            // Cleanup: any spawn entry whose meetup is no longer active gets
            // despawned.
            foreach (var kv in _spawns.ToList())
            {
                // Iterates a ToList snapshot because entries are removed inside the loop; a meetup
                // missing from the store counts as finished.
                var m = MeetupStore.ById(kv.Key);
                if (m == null || m.Status == "Cancelled" || m.Status == "Met"
                    || m.Status == "Missed" || m.Status == "Declined")
                {
                    DespawnTracked(kv.Value);
                    _spawns.TryRemove(kv.Key, out _);
                }
            }
        }

        private static void ProcessMeetup(ScheduledMeetup m, Vector3 playerPos, DateTime now)
        {
            // Distance is measured to the meetup's landmark, not to the spawned ped; the spawn and
            // despawn radii both use it.
            float dist = playerPos.DistanceTo(m.LocationVec);
            bool hasSpawn = _spawns.TryGetValue(m.Id, out var spawn);

            // Resolve time-driven transitions first.
            if (m.Status == "Pending")
            {
                // Example: scheduled at 14:00, the follow-up goes out after 14:10 and Missed is
                // set after 14:30. Missed is checked first, so a meetup first polled after 14:30
                // gets no follow-up.
                if (now > m.ScheduledFor.AddMinutes(MissWindowMin))
                {
                    MeetupStore.SetStatus(m.Id, "Missed");
                    Log.Info($"MeetupSpawnTracker: meetup '{m.PedFullName}' Missed (window elapsed).");
                    if (hasSpawn) { DespawnTracked(spawn); _spawns.TryRemove(m.Id, out _); }
                    return;
                }
                if (!m.FollowUpSent && now > m.ScheduledFor.AddMinutes(FollowUpAfterMin))
                {
                    SendFollowUp(m);
                }
            }
            // Resolves regardless of distance. The spawn is left for Tick's cleanup pass, which
            // removes entries whose meetup reads Met.
            if (m.Status == "Engaged" && m.EngagedAt.HasValue
                && now > m.EngagedAt.Value.AddMinutes(EngagedTimeoutMin))
            {
                MeetupStore.SetStatus(m.Id, "Met");
                Log.Info($"MeetupSpawnTracker: meetup '{m.PedFullName}' resolved to Met.");
                return;
            }

            bool shouldSpawn = dist < SpawnRadius;
            bool shouldDespawn = dist > DespawnRadius;

            // Only Pending or Arrived meetups get a ped, so an Engaged meetup whose ped is lost is
            // not respawned. A null result from SpawnPed stores nothing, and the spawn is retried
            // on the next poll.
            if (!hasSpawn && (m.Status == "Pending" || m.Status == "Arrived") && shouldSpawn)
            {
                var newSpawn = SpawnPed(m);
                if (newSpawn != null)
                {
                    _spawns[m.Id] = newSpawn;
                    // Only the first spawn moves Pending to Arrived and shows the notification. An
                    // Arrived meetup despawned after the player walked away respawns silently when
                    // the player comes back.
                    if (m.Status == "Pending")
                    {
                        MeetupStore.Update(m.Id, row =>
                        {
                            row.Status = "Arrived";
                            row.ArrivedAt = DateTime.Now;
                        });
                        // Quiet notification that the contact is waiting.
                        try { Game.DisplayNotification($"~b~Phone meet:~s~ {m.PedFullName} is waiting at {m.LandmarkLabel}."); }
                        catch { }
                    }
                }
            }
            else if (hasSpawn && spawn.Ped != null)
            {
                bool alive;
                // Reading properties of a deleted ped can throw, and that case is treated as not
                // alive.
                try { alive = spawn.Ped.Exists() && spawn.Ped.IsAlive; }
                catch { alive = false; }
                if (!alive)
                {
                    // The entry is dropped without a despawn call. While the meetup is still
                    // Pending or Arrived and the player is within 300 m, the next poll spawns a
                    // fresh ped.
                    _spawns.TryRemove(m.Id, out _);
                    return;
                }

                // Per-meetup interact-radius trigger. With multiple pins
                // possibly active, this fires only when the player is
                // actually at THIS pin's ped within 3.5m. No queue race.
                if (m.Status == "Arrived")
                {
                    try
                    {
                        // Measured to the ped's current position rather than the landmark.
                        if (playerPos.DistanceTo(spawn.Ped.Position) <= InteractRadius)
                            MarkEngaged(m.PedIdentityKey);
                    }
                    catch { }
                }

                // Re-issue the stand-still tasks every 6 s so the ped
                // stays in place waiting for the player.
                int nowTick = Environment.TickCount;
                // LastTaskTick is 0 after SpawnPed, so once TickCount is past 6000 the first poll
                // re-issues the tasks right away. The int subtraction wraps, which keeps the
                // interval correct across TickCount wraparound.
                if (nowTick - spawn.LastTaskTick > 6000)
                {
                    LockPedInPlace(spawn.Ped);
                    spawn.LastTaskTick = nowTick;
                }

                // Despawn when the player walks away while the status is
                // still 'Arrived'.
                if (shouldDespawn && m.Status == "Arrived")
                {
                    // Only Arrived peds are removed for distance, never Engaged ones. The status
                    // stays Arrived, so the ped respawns when the player returns within 300 m.
                    DespawnTracked(spawn);
                    _spawns.TryRemove(m.Id, out _);
                    Log.Info($"MeetupSpawnTracker: despawned '{m.PedFullName}' (player left, status still Arrived).");
                }
            }
        }

        private static TrackedSpawn SpawnPed(ScheduledMeetup m)
        {
            try
            {
                // Prefer the cached gameplay model from any prior verified
                // contact, else roster-gender fallback.
                var captured = CapturedPedAppearanceStore.Get(m.PedIdentityKey);
                // If ResolveModel yields no model for the captured name, the roster model is used
                // instead, and the HasValue check below then skips applying the captured
                // appearance.
                Model? modelFromCapture = captured == null
                    ? (Model?)null
                    : CapturedPedAppearanceStore.ResolveModel(captured.ModelName);
                var gender = ResolveGenderForIdentity(m.PedIdentityKey);
                Model model = modelFromCapture ?? PickCivilianModel(gender);

                float spawnHeading = 180f;
                Vector3 spawnCoord = ResolveSafeSpawnCoord(m.LocationVec);
                Ped ped = new Ped(model, spawnCoord, spawnHeading);
                // Returning null leaves _spawns unchanged, so ProcessMeetup tries again on the
                // next poll.
                if (!ped.Exists())
                {
                    Log.Warn($"MeetupSpawnTracker: ped spawn failed at {m.LandmarkLabel}.");
                    return null;
                }

                if (captured != null && modelFromCapture.HasValue
                    && CapturedPedAppearanceStore.TryApply(ped, captured))
                    Log.Info($"MeetupSpawnTracker: reused captured appearance for '{m.PedFullName}'.");

                ApplyMeetupPersona(ped, m);
                LockPedInPlace(ped);

                // Persistent so the game doesn't clean the ped up while the player is away;
                // blocking permanent events keeps it from reacting to the world.
                ped.IsPersistent = true;
                ped.BlockPermanentEvents = true;

                // Named cyan map blip so the player can find the contact.
                Blip blip = null;
                // Blip failures are only logged, and the spawn is still returned, possibly with a
                // null or partly configured blip.
                try
                {
                    blip = ped.AttachBlip();
                    if (blip != null && blip.Exists())
                    {
                        blip.Color = System.Drawing.Color.FromArgb(255, 90, 210, 255);
                        blip.Scale = 0.85f;
                        try { NativeFunction.CallByName<int>("SET_BLIP_SPRITE", blip, 280); }
                        catch { }
                        // Passing false makes the blip show on the map at any distance.
                        try { NativeFunction.CallByName<int>("SET_BLIP_AS_SHORT_RANGE", blip, false); }
                        catch { }
                        try
                        {
                            // The three name calls only work in this order: begin the text
                            // command, add the name, then end it on the blip.
                            NativeFunction.CallByName<int>("BEGIN_TEXT_COMMAND_SET_BLIP_NAME", "STRING");
                            NativeFunction.CallByName<int>("ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME",
                                $"Phone Meet — {m.PedFullName ?? "contact"}");
                            NativeFunction.CallByName<int>("END_TEXT_COMMAND_SET_BLIP_NAME", blip);
                        }
                        catch { }
                    }
                }
                catch (Exception bex) { Log.Info($"MeetupSpawnTracker: blip attach threw — {bex.Message}"); }

                Log.Info($"MeetupSpawnTracker: spawned '{m.PedFullName}' at {m.LandmarkLabel} for meet (handle 0x{ped.Handle.Value:X}).");
                return new TrackedSpawn { MeetupId = m.Id, Ped = ped, Blip = blip, SpawnedAt = DateTime.Now };
            }
            catch (Exception ex)
            {
                Log.Warn($"MeetupSpawnTracker.SpawnPed threw — {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        // Ask GTA for a sidewalk-side, ground-Z-correct spawn coord near the
        // landmark so the ped doesn't spawn inside building geometry. The
        // native's result comes back through the out vector; results
        // 25m or more from the target are rejected. Falls back to
        // GetGroundZ and finally the raw coord (won't error).
        private static Vector3 ResolveSafeSpawnCoord(Vector3 target)
        {
            try
            {
                // An out Vector3 lets the host convert the native's padded vector (X, Y and Z each
                // in an 8-byte slot), as the other callers of this native do.
                Vector3 dest;
                bool retVal = NativeFunction.Natives.GET_SAFE_COORD_FOR_PED<bool>(
                    target.X, target.Y, target.Z, true, out dest, 16);
                // An all-zero vector is treated as no result, even when the native reports
                // success.
                if (retVal && (dest.X != 0f || dest.Y != 0f || dest.Z != 0f))
                {
                    float moved = target.DistanceTo(dest);
                    // Example: with the target at (100,200,30), a result at (110,210,30) is 14.1 m
                    // away and kept. A result 30 m away is rejected, and ground Z is tried next.
                    if (moved < 25f) return dest;
                    Log.Info($"MeetupSpawnTracker: GET_SAFE_COORD_FOR_PED returned {moved:F1}m from target — rejecting.");
                }
            }
            catch (Exception ex) { Log.Info($"MeetupSpawnTracker: GET_SAFE_COORD_FOR_PED threw — {ex.Message}"); }

            try
            {
                var groundZ = World.GetGroundZ(target, false, true);
                // A ground Z of exactly 0 is treated as no result.
                if (groundZ.HasValue && groundZ.Value != 0f)
                    return new Vector3(target.X, target.Y, groundZ.Value);
            }
            catch (Exception ex) { Log.Info($"MeetupSpawnTracker: GetGroundZ threw — {ex.Message}"); }

            Log.Info("MeetupSpawnTracker: using raw landmark coord — may not be sidewalk-safe.");
            return target;
        }

        // Tasks the ped to stand still indefinitely, blocks non-temporary
        // events, clears its flee attributes and disables ragdoll and
        // targeting. Re-issued every 6s from the tick loop.
        private static void LockPedInPlace(Ped ped)
        {
            try
            {
                if (ped == null || !ped.Exists()) return;
                // A duration of -1 means stand still with no time limit; the tick loop still
                // re-issues it in case another task replaces it.
                NativeFunction.CallByName<int>("TASK_STAND_STILL", ped, -1);
                NativeFunction.CallByName<int>("SET_BLOCKING_OF_NON_TEMPORARY_EVENTS", ped, true);
                NativeFunction.CallByName<int>("SET_PED_FLEE_ATTRIBUTES", ped, 0, false);
                NativeFunction.CallByName<int>("SET_PED_CAN_RAGDOLL", ped, false);
                NativeFunction.CallByName<int>("SET_PED_CAN_BE_TARGETED", ped, false);
            }
            catch { }
        }

        private static void ApplyMeetupPersona(Ped ped, ScheduledMeetup m)
        {
            try
            {
                string fullName = m.PedFullName ?? "Unknown Subject";

                // Defaults to age 30 unless the second '|' field of the identity key parses as a
                // date; for example, a key "A|1990-05-01" yields that birthday.
                DateTime birthday = DateTime.Now.AddYears(-30);
                var keyParts = (m.PedIdentityKey ?? "").Split('|');
                if (keyParts.Length >= 2 && DateTime.TryParse(keyParts[1], out var bd))
                    birthday = bd;

                // Splits at the first space, so "Jo Ann Lee" gives first "Jo" and last "Ann Lee".
                // A single word becomes the first name with an empty last name, and a leading
                // space does the same.
                int space = fullName.IndexOf(' ');
                string first = space > 0 ? fullName.Substring(0, space) : fullName;
                string last = space > 0 ? fullName.Substring(space + 1) : "";

                // Gender comes from the spawned ped's model rather than from records, so the
                // persona matches what the player sees.
                var gender = ped.IsMale
                    ? LSPD_First_Response.Gender.Male
                    : LSPD_First_Response.Gender.Female;

                var persona = new Persona(first, last, gender, birthday);
                LSPD_First_Response.Mod.API.Functions.SetPersonaForPed(ped, persona);
            }
            catch (Exception ex)
            {
                Log.Info("MeetupSpawnTracker.ApplyMeetupPersona: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries each roster name in order and returns the first that loads. If none load, it
        /// returns the first male model whether or not it loaded, and returns default if even that
        /// throws.
        /// </summary>
        private static Model PickCivilianModel(LSPD_First_Response.Gender gender)
        {
            var pool = gender == LSPD_First_Response.Gender.Female ? FemaleModels : MaleModels;
            foreach (var modelName in pool)
            {
                try
                {
                    var m = new Model(modelName);
                    m.LoadAndWait();
                    if (m.IsLoaded) return m;
                }
                catch { }
            }
            try
            {
                var fallback = new Model("a_m_y_business_03");
                fallback.LoadAndWait();
                return fallback;
            }
            catch { return default; }
        }

        private static void SendFollowUp(ScheduledMeetup m)
        {
            try
            {
                string body = $"Hey, you still coming? Been at {m.LandmarkLabel} a few. Lmk.";
                PhoneThreadStore.Append(
                    m.OfficerName, m.Phone, "ped",
                    m.PedFullName, m.PedIdentityKey,
                    new PhoneMessage { From = "ped", Body = body, SentAt = DateTime.Now, Status = "Delivered", IsRead = false });
                // The flag is set only after Append succeeds; if Append throws, it stays false and
                // the next poll sends the text again.
                MeetupStore.Update(m.Id, row => row.FollowUpSent = true);
                Log.Info($"MeetupSpawnTracker: sent follow-up nudge for '{m.PedFullName}'.");
            }
            catch (Exception ex)
            {
                Log.Warn($"MeetupSpawnTracker.SendFollowUp threw — {ex.Message}");
            }
        }

        /// <summary>
        /// Looks the identity up among recent records case-insensitively. An empty key, no match or
        /// a store failure all default to Male.
        /// </summary>
        private static LSPD_First_Response.Gender ResolveGenderForIdentity(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return LSPD_First_Response.Gender.Male;
            try
            {
                var rec = RecordsStore.GetRecent().FirstOrDefault(
                    r => string.Equals(r.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase));
                if (rec != null) return rec.Gender;
            }
            catch { }
            return LSPD_First_Response.Gender.Male;
        }
    }
}
